// Stand-in for the token service and the attendance API that the program calls, which can't be
// reached here. Written from what the program sends and reads, not a copy of either service: it
// issues tokens, keeps the data file's groups, learners, sessions, codes and marks, filters them,
// and keeps posted marks in memory for its life.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ApiServer
{
    public class Program
    {
        static JsonNodeOptions names = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

        static JsonObject data;

        static HashSet<string> tokens = new HashSet<string>();

        static object gate = new object();

        /// <summary>
        /// The collections served at each path, by their name in the data file.
        /// </summary>
        static Dictionary<string, string> collections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "/Learner/V3/LearnerGroups", "LearnerGroups" },
            { "/LearnerMedicals", "LearnerMedicals" },
            { "/Attendance/V3/StatutoryAttendanceSessions", "StatutoryAttendanceSessions" },
            { "/Attendance/V3/AttendanceLookups", "AttendanceLookups" },
            { "/Attendance/V3/AttendanceRecords", "AttendanceRecords" }
        };

        public static void Main(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();
            string file = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            data = JsonNode.Parse(File.ReadAllText(file), names).AsObject();
            app.Run(Handle);
            app.Run();
        }

        static async Task Handle(HttpContext context)
        {
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            IResult reply;
            lock (gate)
            {
                try
                {
                    reply = Answer(context.Request, body);
                }
                catch (Exception e) when (e is FormatException || e is JsonException)
                {
                    reply = Error(400, "BadRequest", e.Message);
                }
            }
            await reply.ExecuteAsync(context);
        }

        static IResult Answer(HttpRequest request, string body)
        {
            string path = Regex.Replace(request.Path.Value, "/+", "/").TrimEnd('/');
            if (path.Equals("/connect/token", StringComparison.OrdinalIgnoreCase))
            {
                return Token(request.Method, QueryHelpers.ParseQuery(body));
            }

            string bearer = request.Headers.Authorization.ToString();
            if (!bearer.StartsWith("Bearer ") || !tokens.Contains(bearer.Substring(7)) || StringValues.IsNullOrEmpty(request.Headers["Ocp-Apim-Subscription-Key"]))
            {
                return Error(401, "Unauthorized", "A token from /connect/token and a subscription key are needed");
            }

            Match group = Regex.Match(path, @"^/Learner/V3/LearnerGroups\(ExternalID=([^,]+),GroupType=[\w.]*'(\w+)'\)/LearnerIdentifiers$", RegexOptions.IgnoreCase);
            Match record = Regex.Match(path, @"^/Attendance/V3/AttendanceRecords\(([^)]+)\)$", RegexOptions.IgnoreCase);
            collections.TryGetValue(path, out string name);

            if (request.Method == "POST" && name == "AttendanceRecords")
            {
                return Save(JsonNode.Parse(body));
            }
            if (request.Method != "GET")
            {
                return Error(404, "NotFound", request.Method + " " + path + " is not served");
            }
            if (name != null)
            {
                return Collection(Filter(Items(name), request.Query["$filter"].ToString()));
            }
            if (group.Success)
            {
                string id = group.Groups[1].Value, type = group.Groups[2].Value;
                if (!Items("LearnerGroups").Any(g => Same(g["ExternalID"], id) && Same(g["GroupType"], type)))
                {
                    return Error(404, "NotFound", "No " + type + " group " + id);
                }
                return Collection(Items("Learners").Where(l => Same(l["Current" + type]?["ExternalID"], id)));
            }
            if (record.Success)
            {
                JsonNode found = Find("AttendanceRecords", record.Groups[1].Value);
                return found == null ? Error(404, "NotFound", "No attendance record " + record.Groups[1].Value) : Results.Json(found);
            }
            return Error(404, "NotFound", path + " is not served");
        }

        static IResult Token(string method, Dictionary<string, StringValues> form)
        {
            // This accepts any non-empty client_id and client_secret, whatever their values. An
            // OAuth 2.0 token service checks the client's credentials and refuses unknown ones.
            if (method != "POST" || form.GetValueOrDefault("grant_type") != "client_credentials" || StringValues.IsNullOrEmpty(form.GetValueOrDefault("client_id")) || StringValues.IsNullOrEmpty(form.GetValueOrDefault("client_secret")))
            {
                return Results.Json(new JsonObject { ["error"] = "invalid_request" }, statusCode: 400);
            }
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // Tokens stay in this set until the process ends, so they never stop working here even
            // though the reply says expires_in 3600. An OAuth 2.0 service rejects a token once
            // that lifetime has passed.
            tokens.Add(token);
            return Results.Json(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
        }

        /// <summary>
        /// Stores a posted mark whose Event, Attendee and AttendanceCode name a session, a learner
        /// and a code held here.
        /// </summary>
        static IResult Save(JsonNode mark)
        {
            JsonNode session = Find("StatutoryAttendanceSessions", mark["Event"]?["ExternalID"]?.ToString());
            JsonNode learner = Find("Learners", mark["Attendee"]?["ExternalID"]?.ToString());
            JsonNode code = Find("AttendanceLookups", mark["AttendanceCode"]?["ExternalID"]?.ToString());
            if (session == null || learner == null || code == null)
            {
                return Error(400, "BadRequest", "Event, Attendee and AttendanceCode must name a session, a learner and a code held here");
            }
            JsonObject saved = new JsonObject
            {
                ["ExternalID"] = Guid.NewGuid().ToString(),
                ["Present"] = mark["Present"]?.DeepClone(),
                ["Absent"] = mark["Absent"]?.DeepClone(),
                ["AttendableEventStart"] = session["StartDateTime"]?.DeepClone(),
                ["Attendee"] = mark["Attendee"].DeepClone(),
                ["Event"] = mark["Event"].DeepClone(),
                ["AttendanceCode"] = mark["AttendanceCode"].DeepClone(),
                ["Qualifier"] = new JsonObject
                {
                    ["Comment"] = mark["Qualifier"]?["Comment"]?.DeepClone(),
                    ["MinutesLate"] = mark["Qualifier"]?["MinutesLate"]?.DeepClone()
                }
            };
            data["AttendanceRecords"].AsArray().Add(saved);
            return Results.Json(saved, statusCode: 201);
        }

        /// <summary>
        /// Keeps the items that meet every "member op value" term of an OData $filter joined by
        /// "and"; date-times are compared as instants, anything else as text.
        /// </summary>
        static IEnumerable<JsonNode> Filter(IEnumerable<JsonNode> items, string filter)
        {
            if (filter.Trim() == "")
            {
                return items;
            }
            foreach (string term in Regex.Split(filter.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                Match part = Regex.Match(term, @"^(\w+)\s+(eq|ne|gt|ge|lt|le)\s+('[^']*'|[^\s']+)$");
                if (!part.Success)
                {
                    throw new FormatException("Can't read the filter term '" + term + "'");
                }
                string member = part.Groups[1].Value, op = part.Groups[2].Value, value = part.Groups[3].Value.Trim('\'');
                items = items.Where(i => i[member] != null && Holds(Order(i[member].ToString(), value), op)).ToList();
            }
            return items;
        }

        static int Order(string member, string value)
        {
            DateTimeStyles utc = DateTimeStyles.AssumeUniversal;
            if (DateTimeOffset.TryParse(member, CultureInfo.InvariantCulture, utc, out DateTimeOffset a) && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, utc, out DateTimeOffset b))
            {
                return a.CompareTo(b);
            }
            return string.Compare(member, value, StringComparison.OrdinalIgnoreCase);
        }

        static bool Holds(int order, string op)
        {
            switch (op)
            {
                case "eq": return order == 0;
                case "ne": return order != 0;
                case "gt": return order > 0;
                case "ge": return order >= 0;
                case "lt": return order < 0;
                default: return order <= 0;
            }
        }

        static IEnumerable<JsonNode> Items(string name)
        {
            return data[name].AsArray();
        }

        static JsonNode Find(string name, string id)
        {
            return Items(name).FirstOrDefault(i => Same(i["ExternalID"], id));
        }

        static bool Same(JsonNode node, string text)
        {
            return node != null && string.Equals(node.ToString(), text, StringComparison.OrdinalIgnoreCase);
        }

        static IResult Collection(IEnumerable<JsonNode> items)
        {
            return Results.Json(new JsonObject { ["value"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()) });
        }

        static IResult Error(int status, string code, string message)
        {
            return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
        }
    }
}
