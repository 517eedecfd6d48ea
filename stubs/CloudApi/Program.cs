// Stand-in for the cloud API server behind ApplicationBehaviour.CLOUD_API_LINK: in memory, with a few seeded
// exhibitions, answering {status, data, message} as LanrolinCloudProvider reads it.
// Start: dotnet run --project stubs/CloudApi -- --urls http://127.0.0.1:5080
using System.IO.Compression;

CloudApi.Create(args).Run();

public static class CloudApi
{
    private record Exhibition(int id, int exhibitionType, string invite_code, string link_hash);

    private static readonly Exhibition[] Exhibitions =
    {
        new(1, 2, "HALL-ONE", "a1b2c3"), new(2, 0, "HALL-TWO", "d4e5f6"), new(3, 1, "HALL-THREE", "g7h8i9"),
    };

    public static WebApplication Create(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        Dictionary<string, Dictionary<string, string>> users = new();
        Dictionary<string, Dictionary<string, string>> tokens = new();

        // path: under /api/; answer: from the request's fields (form, else query) and the token's user
        void Map(string method, string path, Func<Func<string, string>, Dictionary<string, string>, object> answer, bool needsToken = true) =>
            app.MapMethods("/api/" + path, new[] { method }, async (HttpRequest request) =>
            {
                IFormCollection form = request.HasFormContentType ? await request.ReadFormAsync() : null;
                string Field(string name) => form != null && form.TryGetValue(name, out var value) ? value.ToString() : request.Query[name].ToString();
                lock (users)
                {
                    Dictionary<string, string> user = tokens.GetValueOrDefault(Field("access-token"));
                    return Results.Json(needsToken && user == null ? Answer(false, null, "Unknown access token") : answer(Field, user));
                }
            });

        object SignIn(Dictionary<string, string> user)
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = user;
            return Answer(true, new { token }, "Signed in");
        }

        Map("POST", "register/", (field, _) =>
        {
            if (users.ContainsKey(field("email"))) return Answer(false, null, "This e-mail is already registered");
            users[field("email")] = new() { ["email"] = field("email"), ["password"] = field("password"), ["first_name"] = field("first_name"), ["last_name"] = field("last_name"), ["avatar_data"] = "" };
            return Answer(true, null, "Registered");
        }, false);
        Map("POST", "fetchtoken/", (field, _) => users.TryGetValue(field("username"), out var user) && user["password"] == field("password")
            ? SignIn(user) : Answer(false, null, "Wrong e-mail or password"), false);
        Map("POST", "fetchguesttoken/", (field, _) => SignIn(new() { ["first_name"] = field("first_name"), ["last_name"] = field("last_name"), ["avatar_data"] = "" }), false);
        Map("GET", "profile/", (_, user) => Answer(true, user.Where(pair => pair.Key != "password").ToDictionary(), null));
        Map("GET", "exhibitions/", (_, _) => Answer(true, Exhibitions.Select(e => new { e.id }), null));
        Map("GET", "exhibitiondata/", (field, _) => Find(e => e.id.ToString() == field("id"), e => new { e.id, e.exhibitionType }, "No exhibition with this id"));
        Map("GET", "exhibitiondatabycode/", (field, _) => Find(e => e.invite_code == field("code"), e => new { e.id, e.exhibitionType }, "Wrong invite code"));
        Map("GET", "exhibitiondatabyhash/", (field, _) => Find(e => e.link_hash == field("link_hash"), e => new { e.id, e.invite_code }, "Wrong exhibition link"));
        Map("POST", "updateavatar/", (field, user) =>
        {
            using GZipStream zip = new(new MemoryStream(Convert.FromBase64String(field("data"))), CompressionMode.Decompress);
            user["avatar_data"] = new StreamReader(zip).ReadToEnd();
            return Answer(true, null, "Avatar updated");
        });
        Map("POST", "visit/", (field, user) => Print($"visit/ exhibition {field("id")} by {user["first_name"]}"));
        Map("POST", "leave/", (field, user) => Print($"leave/ exhibition {field("id")} by {user["first_name"]}"));
        return app;
    }

    private static object Answer(bool status, object data, string message) => new { status, data, message };

    private static object Find(Func<Exhibition, bool> match, Func<Exhibition, object> data, string notFound)
    {
        Exhibition exhibition = Exhibitions.FirstOrDefault(match);
        return exhibition == null ? Answer(false, null, notFound) : Answer(true, data(exhibition), null);
    }

    private static object Print(string line)
    {
        Console.WriteLine(line);
        return Answer(true, null, line);
    }
}
