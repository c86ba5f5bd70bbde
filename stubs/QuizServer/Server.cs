// Stand-in for the quiz's web server: a plain server that answers the game's requests from
// quizzes.json beside it, with media/ for the images. Start it with --urls http://127.0.0.1:PORT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace QuizServer
{
    public static class Server
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "quizzes.json")));
            var tokens = new Dictionary<string, string>(); // token => quiz code
            var flashed = new HashSet<string>(); // quiz code and mobile
            var app = WebApplication.Create(args);
            app.Run(async context =>
            {
                var request = context.Request;
                var response = context.Response;
                // Repeated slashes count as one.
                var path = request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
                if (form.ContainsKey("csrfmiddlewaretoken") && form["csrfmiddlewaretoken"] != request.Cookies["csrftoken"])
                {
                    response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }

                JsonNode answer;
                var image = path.Length == 2 && path[0] == "media" ? Path.Combine(AppContext.BaseDirectory, "media", path[1]) : null;
                if (image != null && File.Exists(image))
                {
                    response.ContentType = "image/png";
                    await response.SendFileAsync(image);
                    return;
                }
                else if (path.Length == 4 && path[0] == "mobile-device" && path[1] == "quizz")
                {
                    var quiz = data["quizzes"][path[3]];
                    lock (tokens)
                    {
                        if (path[2] == "login" && quiz != null && !string.IsNullOrEmpty(form["mobile"]))
                        {
                            var token = Guid.NewGuid().ToString("N");
                            tokens[token] = path[3];
                            answer = new JsonObject
                            {
                                ["token"] = token,
                                ["already_flashed"] = !flashed.Add(path[3] + "\n" + form["mobile"]),
                                ["quizz"] = quiz["quizz"].DeepClone(),
                                ["company"] = quiz["company"].DeepClone(),
                                ["goody"] = quiz["goody"].DeepClone(),
                            };
                        }
                        else if (path[2] == "questions" && tokens.TryGetValue(form["token"].ToString(), out var code) && code == path[3])
                        {
                            answer = new JsonObject { ["questions"] = quiz["questions"].DeepClone() };
                        }
                        else
                        {
                            answer = new JsonObject { ["success"] = false, ["message"] = "Unknown quiz, mobile or token" };
                        }
                    }
                }
                else if (path.Length == 3 && path[1] == "j" && path[2] == "trans" && HttpMethods.IsGet(request.Method))
                {
                    // A page with a form sets the CSRF cookie, as the real server's framework does.
                    response.Cookies.Append("csrftoken", Guid.NewGuid().ToString("N"));
                    answer = new JsonObject { ["translations"] = new JsonArray() };
                }
                else if (path.Length == 3 && path[1] == "j" && path[2] == "trans")
                {
                    var labels = JsonNode.Parse(form["trans"].ToString())["translations"].AsArray();
                    answer = new JsonObject
                    {
                        ["translations"] = new JsonArray(labels.Select(l => (data["labels"][(string)l]?[path[0]] ?? l).DeepClone()).ToArray()),
                    };
                }
                else
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                response.ContentType = "application/json";
                await response.WriteAsync(answer.ToJsonString());
            });
            return app;
        }
    }
}
