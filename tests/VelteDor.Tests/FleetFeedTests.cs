/*
 * Drives the Fleet Feed's Feed, Submit and My designs tabs and the game menu's bug report window
 * through simulated clicks and typing, then checks both what the UI shows and what the test server
 * stored. Feed tests enter a sector, can seed other pilots' designs straight into the server's
 * world, then open the toolbox and the feed. Each tab's status line is the signal that a request
 * has finished. Some tests point the API clients at an unreachable base URL, so Dispose restores
 * both URLs, hides both windows and waits for the client to reach the Login scene before the next
 * test starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VelteDor.Client.Auth;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Client.UI;
using VelteDor.Shared.Gameplay;
using VelteDor.Stubs.GameServer;
using Xunit;

namespace VelteDor.Tests
{
    /// <summary>
    /// The Fleet Feed (Social in the toolbox: Feed, Submit and My designs over FleetFeedApiClient) and the bug report
    /// (the game menu's Feedback window over FeedbackApiClient), against the stand-in's /api/fleet-feed and
    /// /api/bug-report. Designs by other pilots are put straight into the stand-in's feed.
    /// </summary>
    public class FleetFeedTests : IDisposable
    {
        /// <summary>
        /// Scene paths of each tab's content and of the report panel; the helpers append child
        /// names such as /List/Viewport/Content, /Sort1, /Status or /SendButton to them.
        /// </summary>
        private const string Feed = "FleetFeedUI/FleetFeedCanvas/FleetFeedPanel/TabContent/FeedContent";
        private const string Mine = "FleetFeedUI/FleetFeedCanvas/FleetFeedPanel/TabContent/DesignsContent";
        private const string Submit = "FleetFeedUI/FleetFeedCanvas/FleetFeedPanel/TabContent/SubmitContent";
        private const string Report = "FeedbackUI/FeedbackCanvas/FeedbackPanel";

        /// <summary>
        /// xUnit builds a new instance for every [Fact] and disposes it afterwards, so this
        /// teardown runs after each test, including failed ones.
        /// </summary>
        public void Dispose()
        {
            // Back to the run's server, where the start points both clients.
            FleetFeedApiClient.OfficialBaseUrl = FeedbackApiClient.OfficialBaseUrl = Game.Server.WebBaseUrl;
            FleetFeedUI.Hide();
            FeedbackUI.Hide();
            // Only a connected client needs disconnecting; the wait of up to 5 s needs both the
            // client instance gone and the Login scene active.
            if (NetClient.Instance != null)
            {
                GameSessionDisconnect.DisconnectToLogin();
                Game.WaitFor(() => NetClient.Instance == null && SceneManager.GetActiveScene().name == "Login", 5f);
            }
        }

        /// <summary>A new pilot in the sector; <paramref name="seed"/> runs there before Social in the toolbox opens the feed.</summary>
        private static void OpenFleetFeed(Action seed = null)
        {
            // Hiding first makes the later click reopen the window, which starts a new feed load.
            FleetFeedUI.Hide();
            Game.EnterSector();
            // Seeding runs after entering the sector and before the feed opens, so the first fetch
            // already contains the seeded designs.
            seed?.Invoke();
            OpenToolbox();
            Game.Do("click Item_Designs");
            // The default sort's status ends with "newest.", for example "20 design(s), newest.",
            // so this wait means the first page has arrived.
            Assert.True(Game.WaitFor(() => Status(Feed)?.EndsWith("newest.") == true), "the feed did not load");
        }

        /// <summary>A new pilot's tutorial folds and unfolds the toolbox: skip it, then unfold the toolbox.</summary>
        private static void OpenToolbox()
        {
            // The tutorial button only exists for a pilot who has not skipped it yet.
            if (Game.Active("ToolboxMenu/SkipTutorial") != null) Game.Do("click ToolboxMenu/SkipTutorial");
            // Either the unfolded toolbox (Item_Designs) or its folded button must show before
            // going on.
            Assert.True(Game.WaitFor(() => Game.Active("Item_Designs") != null || Game.Active("ToolboxMenu/Closed") != null), "no toolbox");
            if (Game.Active("Item_Designs") == null) Game.Do("click ToolboxMenu/Closed");
        }

        /// <summary>The tab's status line (its last text of its own; the Submit tab's first one names the ship).</summary>
        private static string Status(string tab) => Texts(tab).LastOrDefault()?.text;

        private static List<TMP_Text> Texts(string tab)
        {
            GameObject root = Game.Active(tab);
            // Only direct children named "Text" count, so texts inside design cards are left out.
            // A tab that is not active gives an empty list, and Status then returns null instead
            // of throwing.
            return root == null ? new List<TMP_Text>() : root.GetComponentsInChildren<TMP_Text>().Where(t => t.transform.parent == root.transform && t.name == "Text").ToList();
        }

        private static void WaitStatus(string tab, string text) =>
            Assert.True(Game.WaitFor(() => Status(tab) == text), $"the tab showed \"{Status(tab)}\", not \"{text}\"");

        private static string CurrentDna => LocalShipUtility.ResolveLocalShipController().CurrentDNA;

        /// <summary>Puts another pilot's public design (the ship's first modules, named) into the feed, with votes; returns its id.</summary>
        private static int OthersDesign(string name, int modules, int votes)
        {
            // Keeps the first `modules` modules of the pilot's own ship and re-encodes them under
            // the new name. For example, OthersDesign("Small Scout", 2, 3) gives a two-module
            // card.
            string dna = ShipVisualDNA.Encode(ShipVisualDNA.DecodeModules(CurrentDna).Take(modules).ToList(), name);
            // A fresh account Guid under the username "other" is why the card reads "by other".
            var (ok, id, error) = Game.Server.World.SubmitDesign(Guid.NewGuid(), "other", dna, name, "Public");
            Assert.True(ok, error);
            // Each vote comes from its own new account with value 1, so three calls give a score
            // of 3, shown as "3 awards this week".
            for (int i = 0; i < votes; i++) Game.Server.World.VoteDesign(Guid.NewGuid(), id, 1, out _);
            return id;
        }

        /// <summary>The pilot's designs as the stand-in keeps them.</summary>
        private static List<DesignRecord> Stored() => Game.Server.World.MyDesigns(Guid.Parse(TokenStorage.AccountId));

        /// <summary>The design cards a tab lists, in order.</summary>
        private static List<string> Cards(string tab)
        {
            Game.Player.RunFrame(); // the cards a new page replaced go at the end of the frame
            Transform content = Game.Active(tab + "/List/Viewport/Content").transform;
            // Card names are read in sibling order, which is the order shown on screen; cards are
            // named "Design_<id>".
            return Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).name).ToList();
        }

        private static bool Before(string tab, int first, int then)
        {
            List<string> cards = Cards(tab);
            // IndexOf gives -1 for a missing card, so a card absent from the list makes the check
            // false instead of passing by accident.
            int a = cards.IndexOf("Design_" + first), b = cards.IndexOf("Design_" + then);
            return a >= 0 && b >= 0 && a < b;
        }

        private static int SubmitShip()
        {
            Game.Do("click Tab_Submit", $"click {Submit}/Submit");
            Assert.True(Game.WaitFor(() => Status(Submit)?.EndsWith(" submitted.") == true), "no design id showed");
            // The status reads "Design #<id> … submitted."; stripping "Design #" and cutting at
            // the first space leaves the id, for example "Design #17 submitted." gives 17.
            return int.Parse(Status(Submit).Substring("Design #".Length).Split(' ')[0]);
        }

        [Fact]
        public void Feed_ListsTheDesignsSortedAsAsked_VoteShowsTheNewScore()
        {
            int small = 0, big = 0;
            // Small is seeded first with 2 modules and 3 votes, and Big later with 5 modules and
            // none. This gives each sort a distinct order: newest and most modules put Big first,
            // most awarded puts Small first.
            OpenFleetFeed(() => { small = OthersDesign("Small Scout", 2, 3); big = OthersDesign("Big Hauler", 5, 0); });

            Assert.EndsWith("newest.", Status(Feed));
            Assert.True(Before(Feed, big, small), "newest first");
            Assert.Equal("Small Scout", Game.Active($"Design_{small}/TextCol").GetComponentInChildren<TMP_Text>().text);
            Assert.True(Game.Shows("by other · 2 modules · 3 awards this week"));
            Game.Do($"click {Feed}/Sort1");
            Assert.True(Game.WaitFor(() => Status(Feed).EndsWith("most modules.")));
            Assert.True(Before(Feed, big, small), "most modules first");
            Game.Do($"click {Feed}/Sort2");
            Assert.True(Game.WaitFor(() => Status(Feed).EndsWith("most awarded.")));
            Assert.True(Before(Feed, small, big), "most awarded first");

            Game.Do($"click Design_{small}/Vote");
            // The 3 seeded votes plus this pilot's vote make 4.
            WaitStatus(Feed, "Voted. Score is now 4.");
            // After voting, the card shows a non-interactable Voted button.
            Assert.False(Game.Active($"Design_{small}/Voted").GetComponent<Button>().interactable);
        }

        [Fact]
        public void Feed_PagesOfTwenty_LoadMoreAppends_CopyDnaGivesTheDesign()
        {
            var ids = new List<int>();
            // Twenty-one designs with a page size of 20: newest first puts the oldest, ids[0],
            // alone on the second page.
            OpenFleetFeed(() => { for (int i = 0; i < 21; i++) ids.Add(OthersDesign("Paged " + i, 1, 0)); });

            Assert.Equal("20 design(s), newest.", Status(Feed));
            Assert.DoesNotContain("Design_" + ids[0], Cards(Feed));
            Game.Do($"click {Feed}/LoadMore");
            Assert.True(Game.WaitFor(() => Cards(Feed).Contains("Design_" + ids[0])), "the next page was not appended");
            // The next page is appended after the existing cards, so the newest design, ids[20],
            // stays first.
            Assert.Equal("Design_" + ids[20], Cards(Feed)[0]);

            // The path is quoted because the button name "Copy DNA" contains a space.
            Game.Do($"click \"Design_{ids[0]}/Copy DNA\"");
            WaitStatus(Feed, "DNA copied to the clipboard.");
            // The clipboard holds the design's DNA, whose encoded display name is the name it was
            // seeded with.
            Assert.Equal("Paged 0", ShipVisualDNA.GetDisplayName(GUIUtility.systemCopyBuffer));
        }

        [Fact]
        public void Submit_SendsTheShipWithItsTagsAndPrivacy_MyDesignsListsIt()
        {
            OpenFleetFeed();
            Game.Do("click Tab_Submit");
            string ship = ShipVisualDNA.GetDisplayName(CurrentDna);
            // The Submit tab's first own text names the current ship; its status line is the last
            // one.
            Assert.StartsWith($"Current ship: {ship} (", Texts(Submit)[0].text);

            // The two hashtags become tags, and clicking Privacy makes the submission private,
            // which the stored Published=false below confirms.
            Game.Do("type DescriptionInput Fast miner #mining #speed", $"click {Submit}/Privacy");
            Assert.Equal(2, Game.Active("DescriptionInput").GetComponent<FleetFeedTagInput>().TagCount);
            int id = SubmitShip();
            // A successful submit empties the description field.
            Assert.Equal(string.Empty, Game.Active("DescriptionInput").GetComponent<FleetFeedTagInput>().RawText);
            DesignRecord stored = Stored().Single();
            // The stored record keeps the description as typed, hashtags included, and the ship's
            // exact DNA.
            Assert.Equal((id, "Fast miner #mining #speed", false, CurrentDna), (stored.Id, stored.Description, stored.Published, stored.Dna));

            Game.Do("click \"Tab_My designs\"");
            WaitStatus(Mine, "1 design(s).");
            Assert.Equal(ship, Game.Active($"Design_{id}/Fields/Name").GetComponent<TMP_InputField>().text);
            Assert.Equal("Fast miner #mining #speed", Game.Active($"Design_{id}/Fields/Comment").GetComponent<TMP_InputField>().text);
            Assert.NotNull(Game.Active($"Design_{id}/Private"));
        }

        [Fact]
        public void MyDesigns_RenameAndMakePrivate_ThenDelete()
        {
            OpenFleetFeed();
            int id = SubmitShip();
            Game.Do("click \"Tab_My designs\"");
            WaitStatus(Mine, "1 design(s).");

            // Clicking Public on a public design switches it to private; nothing is sent until
            // Save.
            Game.Do($"type Design_{id}/Fields/Name Hauler Mk2", $"type Design_{id}/Fields/Comment Cargo first", $"click Design_{id}/Public", $"click Design_{id}/Save");
            WaitStatus(Mine, "Design saved.");
            DesignRecord stored = Stored().Single();
            Assert.Equal(("Hauler Mk2", "Cargo first", false), (stored.Name, stored.Description, stored.Published));
            Game.Do("click Tab_Feed", $"click {Feed}/Refresh");
            Assert.True(Game.WaitFor(() => Status(Feed).EndsWith("newest.")));
            // Once private, the design is gone from the refreshed public feed.
            Assert.DoesNotContain("Design_" + id, Cards(Feed));

            Game.Do("click \"Tab_My designs\"");
            WaitStatus(Mine, "1 design(s).");
            Game.Do($"click Design_{id}/Delete");
            WaitStatus(Mine, "Design deleted.");
            Assert.Empty(Stored());
            Assert.DoesNotContain("Design_" + id, Cards(Mine));
        }

        [Fact]
        public void Save_MarksTheDesign_SavedListsTheSavedOnes()
        {
            int kept = 0, other = 0;
            // Kept is seeded after Other, so it is the newer of the two.
            OpenFleetFeed(() => { other = OthersDesign("Not Kept", 3, 0); kept = OthersDesign("Kept Design", 3, 0); });

            Game.Do($"click Design_{kept}/Save");
            WaitStatus(Feed, "Saved to your library.");
            // Saving swaps that card's Save button for a Saved marker, while the other card keeps
            // its Save button.
            Assert.NotNull(Game.Active($"Design_{kept}/Saved"));
            Assert.NotNull(Game.Active($"Design_{other}/Save"));

            Game.Do($"click {Feed}/Saved");
            WaitStatus(Feed, "1 design(s), saved.");
            Assert.Equal(new[] { "Design_" + kept }, Cards(Feed));
            // The saved view is a single list, so it offers no LoadMore.
            Assert.Null(Game.Active($"{Feed}/LoadMore"));
        }

        [Fact]
        public void TagInput_StylesFiveTagsOfLettersAndDigits_KeepsFiveHundredCharacters()
        {
            OpenFleetFeed();
            Game.Do("click Tab_Submit");
            var input = Game.Active("DescriptionInput").GetComponent<FleetFeedTagInput>();

            // Of the four marks typed here, only two count as tags.
            Game.Do("type DescriptionInput # #_ #ab-cd x#1");
            Assert.Equal(2, input.TagCount);
            // Without losing focus, the next "type" would not replace the field's text.
            Deselect();
            Game.Do("type DescriptionInput #a #b #c #d #e #f #g");
            // Seven tags are typed, but the count stops at five.
            Assert.Equal(5, input.TagCount);
            // Away from the field the overlay shows the first five tags bold and underlined, the rest as typed.
            Deselect();
            Assert.Equal("<b><u>#a</u></b> <b><u>#b</u></b> <b><u>#c</u></b> <b><u>#d</u></b> <b><u>#e</u></b> #f #g",
                Game.Text("DescriptionInput/StyleOverlay"));

            // Six hundred characters are typed, and the raw text is cut to MaxLength.
            Game.Do("type DescriptionInput " + new string('x', 600));
            Assert.Equal(FleetFeedTagInput.MaxLength, input.RawText.Length);
        }

        /// <summary>The field loses the focus (as a click elsewhere does), so the next typing replaces its text.</summary>
        private static void Deselect()
        {
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            Game.Player.RunFrame();
        }

        [Fact]
        public void ApiClients_NotSignedIn_AnswerAtOnceWithoutARequest()
        {
            Game.FreshLogin();
            string feedError = null, reportError = null;
            // Both results are asserted right after the calls return with no wait, so the
            // not-signed-in answers come back synchronously through the callbacks.
            Assert.False(FleetFeedApiClient.TryFetchFeed(0, 20, r => feedError = r.Error));
            Assert.Equal("You must be signed in.", feedError);
            FeedbackApiClient.Submit("t", "m", true, r => reportError = r.Success ? "sent" : r.Error);
            Assert.Equal("You must be signed in to send a report.", reportError);
        }

        [Fact]
        public void Feed_ServiceErrorsShowInTheTab_AFailedRequestShowsTheConnectionMessage()
        {
            OpenFleetFeed();
            // The pilot's own submission is public by default and so shows in the feed with a Vote
            // button, which lets the server's refusal be triggered.
            int own = SubmitShip();
            Game.Do("click Tab_Feed", $"click {Feed}/Refresh");
            Assert.True(Game.WaitFor(() => Game.Active($"Design_{own}/Vote") != null));
            Game.Do($"click Design_{own}/Vote");
            WaitStatus(Feed, "You cannot vote for your own design.");

            // Nothing answers at this base URL. Dispose restores it after the test.
            FleetFeedApiClient.OfficialBaseUrl = "http://127.0.0.1:1";
            Game.Do($"click {Feed}/Refresh");
            // A connection failure takes longer than a service error, so the wait is stretched to
            // 15 s.
            Assert.True(Game.WaitFor(() => Status(Feed) == "Could not reach the design feed. Check your connection and try again.", 15f), Status(Feed));
        }

        [Fact]
        public void BugReport_FromTheGameMenu_SendsTopicMessageAndTheLog()
        {
            Game.EnterSector();
            // A unique marker written to the log lets the test find this run's lines in the
            // attached log.
            string marker = "[FleetFeedTests] marker " + Guid.NewGuid().ToString("N");
            Debug.Log(marker);
            OpenToolbox();
            Game.Do("click Item_Menu", "click FeedbackButton");
            // The window keeps its fields between openings: the log goes on, the message is emptied.
            if (Game.Text(Report + "/IncludeLogButton/Label").EndsWith("Off")) Game.Do($"click {Report}/IncludeLogButton");
            // Setting the text directly empties the field without typing into it.
            Game.Active(Report + "/MessageInput").GetComponent<TMP_InputField>().text = string.Empty;

            Game.Do($"click {Report}/SendButton");
            // An empty message is refused locally and the status is set at once, without any wait
            // or request.
            Assert.Equal("Please describe the problem first.", Game.Text(Report + "/Status"));

            // Counting before sending proves that exactly one report arrived.
            int before = Game.Server.World.Reports.Count;
            Game.Do("type TopicInput Radar glitch", "type MessageInput The radar shows nothing", $"click {Report}/SendButton");
            Assert.True(Game.WaitFor(() => Game.Text(Report + "/Status") == "Thank you! Your report and log were sent."), Game.Text(Report + "/Status"));
            BugReport sent = Game.Server.World.Reports.Last();
            Assert.Equal(before + 1, Game.Server.World.Reports.Count);
            Assert.Equal(("Radar glitch", "The radar shows nothing", TokenStorage.Username), (sent.Topic, sent.Message, sent.Username));
            Assert.Contains(marker, sent.Log);
            // The report carries the URL of the game server the client is connected to.
            Assert.Equal(NetClient.Instance.ServerUrl, sent.ServerUrl);
        }

        [Fact]
        public void BugReport_WithoutTheLog_AndAFailedRequest()
        {
            Game.EnterSector();
            OpenToolbox();
            Game.Do("click Item_Menu", "click FeedbackButton");
            // The log toggle keeps its state between openings, so it is switched off only if it is
            // currently on.
            if (Game.Text(Report + "/IncludeLogButton/Label").EndsWith("On")) Game.Do($"click {Report}/IncludeLogButton");
            Assert.Equal("Attach client log: Off", Game.Text(Report + "/IncludeLogButton/Label"));
            Game.Do("type MessageInput No log this time", $"click {Report}/SendButton");
            Assert.True(Game.WaitFor(() => Game.Text(Report + "/Status") == "Thank you! Your report was sent."), Game.Text(Report + "/Status"));
            // With the log off, the stored report's log is empty.
            Assert.Equal(("No log this time", ""), (Game.Server.World.Reports.Last().Message, Game.Server.World.Reports.Last().Log));

            FeedbackApiClient.OfficialBaseUrl = "http://127.0.0.1:1";
            Game.Do("type MessageInput Again", $"click {Report}/SendButton");
            Assert.True(Game.WaitFor(() => Game.Text(Report + "/Status") == "Could not reach the report server. Check your connection and try again.", 15f),
                Game.Text(Report + "/Status"));
            // After a failed send the message stays in the field, so the report can be sent again.
            Assert.Equal("Again", Game.Active(Report + "/MessageInput").GetComponent<TMP_InputField>().text);
        }
    }
}
