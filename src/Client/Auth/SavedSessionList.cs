using System;
using System.Collections.Generic;

namespace VelteDor.Client.Auth
{
    /// <summary>
    /// Wrapper for the saved sessions, because JsonUtility cannot write a bare list.
    /// </summary>
    [Serializable]
    public class SavedSessionList
    {
        public List<SavedSession> Sessions = new List<SavedSession>();
    }
}
