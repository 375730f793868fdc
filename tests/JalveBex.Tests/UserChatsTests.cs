/*
 * End-to-end tests that run user-chat backup and restore tasks through AgentRun and check the
 * results in both the recorded agent requests and the user's Graph data. Each test starts a run
 * with a JSON task list and waits up to three minutes until the wanted task reports a state. It
 * then changes chats directly through Graph, swaps the task list with SetTasks and waits again.
 * The helpers read the user's chats, the file behind a chat's tab, and the message bodies a task
 * posted.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace JalveBex.Tests;

public class UserChatsTests
{
    /// <summary>
    /// The user whose chats, drive and messages every Graph path in this class is built from.
    /// </summary>
    private const string Adele = "6e7f8a9b-1c2d-4e3f-8a4b-5c6d7e8f9a01";

    /// <summary>
    /// Joins already-serialized task objects into a JSON array; with no arguments it gives an empty
    /// array.
    /// </summary>
    private static string Tasks(params string[] tasks) => $"[{string.Join(",", tasks)}]";

    private static JsonElement[] GroupChats() => Chats("group");

    /// <summary>
    /// Filters by chatType and expands members; the tests call Single on the result, so they expect
    /// exactly one group chat and one oneOnOne chat.
    /// </summary>
    private static JsonElement[] Chats(string chatType) =>
        AgentRun.Get($"users/{Adele}/chats?$filter=chatType eq '{chatType}'&$expand=members").GetProperty("value").EnumerateArray().ToArray();

    /// <summary>
    /// The conversation that the chat's one tab shows: the file uploaded to the user's drive.
    /// </summary>
    private static string TabConversation(string chatId)
    {
        // Single fails unless the chat has exactly one tab.
        var tab = AgentRun.Get($"chats/{chatId}/tabs").GetProperty("value").EnumerateArray().Single();
        // The tab is tied to the drive file by name: exactly one top-level drive item must carry
        // the tab's displayName.
        var file = AgentRun.Get($"users/{Adele}/drive/root/children").GetProperty("value").EnumerateArray()
            .Single(i => i.GetProperty("name").GetString() == tab.GetProperty("displayName").GetString());
        // The tab's contentUrl must begin with that file's webUrl, so the tab points at that
        // uploaded file.
        Assert.StartsWith(file.GetProperty("webUrl").GetString()!, tab.GetProperty("configuration").GetProperty("contentUrl").GetString());
        // Blocks on .Result to read the downloaded file as text.
        return AgentRun.Graph(HttpMethod.Get, $"users/{Adele}/drive/items/{file.GetProperty("id").GetString()}/content").Content.ReadAsStringAsync().Result;
    }

    /// <summary>
    /// The bodies of the messages whose metadata the task sent.
    /// </summary>
    private static List<string> PostedBodies(IEnumerable<JsonElement> records, string task) =>
        records.Where(r => AgentRun.IsCall(r, "POST", "/file/metadata") && r.GetProperty("taskGuid").GetString() == task)
            .SelectMany(r => r.GetProperty("body").EnumerateArray())
            .Select(f => JsonDocument.Parse(f.GetProperty("metadata").GetString()!).RootElement.GetProperty("body").GetString()!).ToList();

    /// <summary>
    /// A single metadata POST can carry several files, so one record may yield several bodies; each
    /// file's metadata is itself a JSON string holding the message body.
    /// </summary>
    [Fact]
    public void A_user_s_chats_are_staged_with_their_members_and_messages_then_a_second_run_takes_only_a_new_message()
    {
        // c2 names a second user explicitly by email and id, while c1 uses the default user.
        using var run = new AgentRun(Tasks(AgentRun.UserTask("c1", "USER CHATS BACKUP"),
            AgentRun.UserTask("c2", "USER CHATS BACKUP", "lee.gu@contoso.onmicrosoft.com", "be2f3a4b-6c7d-4e8f-9a0b-1c2d3e4f5a06")), withMicrosoft365: true);

        // The run's records only count once both tasks have reported a state.
        var first = run.WaitFor(r => AgentRun.HasState(r, "c1") && AgentRun.HasState(r, "c2"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(first, "c1").GetProperty("type").GetString());
        // Last takes the latest metadata sent for the directory named Launch; its member emails
        // are sorted so their recorded order does not matter.
        var launch = first.Last(r => AgentRun.IsCall(r, "POST", "/dir/metadata") && r.GetProperty("body").GetProperty("name").GetString() == "Launch");
        Assert.Equal(["adele.vance@contoso.onmicrosoft.com", "bob.lee@contoso.onmicrosoft.com", "megan.bowen@contoso.onmicrosoft.com"],
            JsonDocument.Parse(launch.GetProperty("body").GetProperty("metadata").GetString()!).RootElement.GetProperty("TeamsMetadata")
                .GetProperty("members").EnumerateArray().Select(m => m.GetProperty("Email").GetString()).Order());
        var bodies = PostedBodies(first, "c1");
        // Four bodies are posted for c1 across all of the user's chats.
        Assert.Equal(4, bodies.Count);
        Assert.Contains(bodies, b => b.Contains("Did you get the report?"));
        // The chat's image is kept in the message.
        Assert.Contains(bodies, b => b.Contains("The banner:") && b.Contains("src=\"data:image/"));
        // Staged files are decoded as UTF-16, and their count matches the four posted bodies.
        var staged = Directory.GetFiles(Path.Combine(run.WorkDirectory, "staging"), "*", SearchOption.AllDirectories)
            .Select(f => Encoding.Unicode.GetString(File.ReadAllBytes(f))).ToArray();
        Assert.Equal(4, staged.Length);
        Assert.Contains(staged, s => s.Contains("Launch is on the 1st."));
        // A user without chats: nothing backed up.
        Assert.Equal("COMPLETED", AgentRun.FinalState(first, "c2").GetProperty("type").GetString());
        // Only c2's own records are looked at, so c1's posts do not count here.
        Assert.Empty(PostedBodies(first, "c2"));

        var launchId = GroupChats().Single().GetProperty("id").GetString();
        // Posting as the user straight through Graph gives the next backup exactly one message it
        // has not seen yet.
        AgentRun.Graph(HttpMethod.Post, $"chats/{launchId}/messages", JsonContent.Create(new
        {
            body = new { contentType = "text", content = "Posters are printed." }, from = new { user = new { id = Adele } },
        })).EnsureSuccessStatusCode();
        // c1 stays in the list and c3 is a new backup task for the same user.
        run.SetTasks(Tasks(AgentRun.UserTask("c1", "USER CHATS BACKUP"), AgentRun.UserTask("c3", "USER CHATS BACKUP")));

        var all = run.WaitFor(r => AgentRun.HasState(r, "c3"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "c3").GetProperty("type").GetString());
        // Assert.Single requires c3 to send only the new message, not the four already backed up.
        Assert.Contains("Posters are printed.", Assert.Single(PostedBodies(all, "c3")));
    }

    [Fact]
    public void A_restore_makes_a_deleted_chat_again_with_its_conversation_in_a_tab_and_one_of_the_user_s_chats_brings_back_each()
    {
        using var run = new AgentRun(Tasks(AgentRun.UserTask("c1", "USER CHATS BACKUP")), withMicrosoft365: true);
        var first = run.WaitFor(r => AgentRun.HasState(r, "c1"), TimeSpan.FromMinutes(3));
        Assert.Equal("COMPLETED", AgentRun.FinalState(first, "c1").GetProperty("type").GetString());

        var launchId = GroupChats().Single().GetProperty("id").GetString();
        AgentRun.Graph(HttpMethod.Delete, $"chats/{launchId}").EnsureSuccessStatusCode();
        // The server's object map is read once here and used again for the second restore, after
        // both chats are gone.
        var objects = run.ServerState().GetProperty("Objects").EnumerateObject().Select(o => o.Value).ToList();
        var launch = objects.Single(o => o.GetProperty("Name").GetString() == "Launch").GetProperty("Guid").GetString();
        // The $$ raw string keeps single braces literal, so only {{launch}} is interpolated into
        // includeInRestore.
        run.SetTasks(Tasks(AgentRun.UserTask("c1", "USER CHATS BACKUP"), AgentRun.UserTask("r1", "USER CHATS RESTORE", taskOptions: $$"""{ "includeInRestore": ["{{launch}}"] }""")));

        var all = run.WaitFor(r => AgentRun.HasState(r, "r1"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "r1").GetProperty("type").GetString());
        // A new chat of the same members, whose tab shows the conversation uploaded to the user's drive.
        var chat = GroupChats().Single();
        // A restore makes a new chat rather than reviving the deleted id.
        Assert.NotEqual(launchId, chat.GetProperty("id").GetString());
        Assert.Equal(3, chat.GetProperty("members").GetArrayLength());
        var conversation = TabConversation(chat.GetProperty("id").GetString()!);
        Assert.Contains("Launch is on the 1st.", conversation);
        Assert.Contains("The banner:", conversation);
        // The conversation's temporary file is gone once it is uploaded.
        Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "*.tmp"), f => File.ReadAllText(f).Contains("Launch is on the 1st."));

        // The user's whole chats (the task's "userChats" container): each deleted chat, the one-on-one too, is made again with its conversation.
        AgentRun.Graph(HttpMethod.Delete, $"chats/{chat.GetProperty("id").GetString()}").EnsureSuccessStatusCode();
        // The one-on-one chat is deleted too, so the container restore has to make two chats
        // again.
        AgentRun.Graph(HttpMethod.Delete, $"chats/{Chats("oneOnOne").Single().GetProperty("id").GetString()}").EnsureSuccessStatusCode();
        // The single object of this type stands for all of the user's chats.
        var userChats = objects.Single(o => o.GetProperty("Type").GetString() == "TEAMS_CHAT_DIRECTORY").GetProperty("Guid").GetString();
        run.SetTasks(Tasks(AgentRun.UserTask("c1", "USER CHATS BACKUP"), AgentRun.UserTask("r2", "USER CHATS RESTORE", taskOptions: $$"""{ "includeInRestore": ["{{userChats}}"] }""")));

        all = run.WaitFor(r => AgentRun.HasState(r, "r2"), TimeSpan.FromMinutes(3));

        Assert.Equal("COMPLETED", AgentRun.FinalState(all, "r2").GetProperty("type").GetString());
        Assert.Contains("Launch is on the 1st.", TabConversation(GroupChats().Single().GetProperty("id").GetString()!));
        // Each restored chat gets its own tab file, checked by a message found only in that chat.
        Assert.Contains("Did you get the report?", TabConversation(Chats("oneOnOne").Single().GetProperty("id").GetString()!));
    }
}
