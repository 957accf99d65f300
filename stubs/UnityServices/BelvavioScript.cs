// Stands in for the game's Cloud Code script `belvavio` (the server is not rebuilt): it keeps no player data and makes no game decision, so the client's own rules apply.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Unity.Services.CloudCode
{
    internal static class BelvavioScript
    {
        public const string Name = "belvavio";

        // args: action (string), payload (JSON text), batchId (number). The answer is the JSON the client parses as ServerResponse.
        public static string Run(Dictionary<string, object> args)
        {
            string action = args.TryGetValue("action", out var a) ? a as string : null;
            string payload = args.TryGetValue("payload", out var p) ? p as string : null;
            long batchId = args.TryGetValue("batchId", out var b) && b != null ? Convert.ToInt64(b) : 0;

            JObject reply;
            switch (action)
            {
                case "load":
                    reply = new JObject { ["ok"] = true, ["exists"] = false };
                    break;
                case "import":
                    JToken save = null;
                    try { save = JObject.Parse(string.IsNullOrEmpty(payload) ? "{}" : payload)["save"]; }
                    catch (JsonException) { }
                    reply = save is JObject
                        ? new JObject { ["ok"] = true, ["exists"] = true, ["state"] = save }
                        : Refuse("import needs the save as a JSON object");
                    break;
                case "newCharacter":
                case "events":
                    reply = new JObject { ["ok"] = true, ["lastBatch"] = batchId };
                    break;
                case "capture":
                case "gacha":
                case "leaderboard":
                case "profile":
                    reply = Refuse("the stand-in server makes no rolls or rankings");
                    break;
                default:
                    reply = Refuse("unknown action");
                    break;
            }
            return reply.ToString(Formatting.None);
        }

        static JObject Refuse(string error) => new JObject { ["ok"] = false, ["error"] = error };
    }
}
