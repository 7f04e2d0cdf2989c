/*
 * Plain data record for one storage container: id, capacity, used volume, default and ship-cargo
 * flags, optional ship slot.
 */
namespace VelteDor.Client.Gameplay
{
    public class StorageContainerInfo
    {
        public string StorageId { get; set; }
        public float Capacity { get; set; }
        public float UsedVolume { get; set; }
        public bool IsDefault { get; set; }
        public bool IsShipCargo { get; set; }
        public int? ShipSlotId { get; set; }
    }
}
