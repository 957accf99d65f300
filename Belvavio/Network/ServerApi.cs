/*
 * Sends an action, a payload JSON string and a batch id to a Cloud Code endpoint as the signed-in
 * Cloud Save player, then parses the JSON string it returns into a ServerResponse. CallAsync first
 * awaits CloudSync.InitAsync, so a failed sign-in returns a failed ServerReply without contacting
 * the server. The reply classes are Serializable with public fields so JsonUtility can fill them,
 * and any field missing from the reply keeps its default value. Exceptions from the call or from
 * parsing are logged and turned into a failed ServerReply carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

using Unity.Services.CloudCode;
using Belvavio.Core.Gacha;
using Belvavio.Core.Save;

namespace Belvavio.Network
{
    [Serializable] public class ServerRejection { public string t; public string why; }

    [Serializable] public class RankEntry
    {
        public int rank; public string playerId; public string name;
        public long score; public int level; public string gender;
    }
    [Serializable] public class RankMe { public bool found; public int rank; public long score; }

    /// <summary>One partner in the public profile preview.</summary>
    [Serializable] public class ProfilePartnerDto { public string id; public int level; public int bond; public int stage; }
    [Serializable] public class PublicProfile
    {
        public bool found;
        public string playerId;
        public string name;
        public string gender;
        public int tamerLevel;
        public int partnerCount;
        public int eggCount;
        public ProfilePartnerDto[] partners;
    }

    [Serializable] public class ServerResponse
    {
        public bool ok;
        public bool exists;
        public bool replay;            // save: batchId already applied
        public bool captured;
        public string error;
        public string summary;
        public long lastBatch;
        public string[] hatched;
        public ServerRejection[] rejected;
        public RankEntry[] entries;
        public RankMe me;
        public PublicProfile profile;
        public GachaResult gacha;
        public SaveData state;
    }

    public sealed class ServerReply
    {
        public bool Ok;
        public string Error;
        public ServerResponse Response;
    }

    /// <summary>
    /// Calls the trusted Belvavio server script through Cloud Code, signed in as
    /// the current Cloud Save player.
    /// </summary>
    public static class ServerApi
    {
        /// <summary>
        /// The endpoint name passed to CallEndpointAsync on every call.
        /// </summary>
        public const string Script = "belvavio";

        /// <summary>
        /// The endpoint returns a JSON string, which is parsed here into a
        /// ServerResponse. A failing call throws, which is why CallAsync wraps its
        /// own try/catch.
        /// </summary>
        public static async Task<ServerReply> CallAsync(string action, string payloadJson, long batchId = 0)
        {
            // CloudSync.LastError can still be null here, so a fixed message stands in for it.
            if (!await CloudSync.InitAsync())
                return new ServerReply { Ok = false, Error = CloudSync.LastError ?? "sign-in failed" };
            try
            {
                var args = new Dictionary<string, object>
                {
                    { "action",  action },
                    { "payload", payloadJson ?? "{}" },
                    { "batchId", batchId },
                };
                var json = await CloudCodeService.Instance.CallEndpointAsync<string>(Script, args);
                var response = JsonUtility.FromJson<ServerResponse>(json);
                // A null parse result is reported as a failure instead of returning Ok with no
                // Response.
                if (response == null) return new ServerReply { Ok = false, Error = "empty reply" };
                // Ok only means a reply arrived and parsed. The server's own error text is copied
                // into Error, so callers must still check Response.ok.
                return new ServerReply { Ok = true, Response = response, Error = response.error };
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Belvavio] Server call '" + action + "' failed: " + ex.Message);
                return new ServerReply { Ok = false, Error = ex.Message };
            }
        }
    }
}
