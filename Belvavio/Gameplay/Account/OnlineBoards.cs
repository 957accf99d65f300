/*
 * Fetches leaderboard pages and public profiles from the server and hands them back as query
 * objects that the caller polls. FetchRank and FetchProfile create a query, start an async runner
 * without awaiting it and return at once, before any reply exists. The runner fills the rows or
 * profile fields, then sets Ok on success or Error on failure, and its finally block sets Done in
 * every case, including the early offline return and thrown exceptions. Callers should wait for
 * Done and only then read Ok and the data.
 */
using System;
using System.Collections.Generic;
using Belvavio.Network;

namespace Belvavio.Gameplay.Account
{
    public sealed class RankRow
    {
        public int rank;
        public string playerId;
        public string name;
        public string gender;
        public long score;
        public int level;
        /// <summary>
        /// Set when the row's playerId equals CloudSync.PlayerId at the time the reply arrives.
        /// </summary>
        public bool isMe;
    }

    public sealed class RankQuery
    {
        public string Board;
        public readonly List<RankRow> Rows = new List<RankRow>();
        /// <summary>
        /// Set last, after Ok or Error, so a caller that sees Done can trust the other fields.
        /// </summary>
        public bool Done;
        public bool Ok;
        public string Error;
        /// <summary>
        /// Stays null when the server reports no entry for this player; when set, only rank, score
        /// and playerId are filled.
        /// </summary>
        public RankRow Me;
    }

    public sealed class ProfilePartner
    {
        public string id;
        public int level;
        public int bond;
        public int stage;
    }

    public sealed class ProfileQuery
    {
        public string PlayerId;
        public bool Done;
        public bool Ok;
        /// <summary>
        /// Ok true with Found false means the server answered but has no profile for that id, which
        /// is different from a failed request.
        /// </summary>
        public bool Found;
        public string Error;
        public string Name;
        public string Gender;
        public int TamerLevel;
        public int PartnerCount;
        public int EggCount;
        public readonly List<ProfilePartner> Partners = new List<ProfilePartner>();
    }

    /// <summary>กระดานอันดับและโปรไฟล์สาธารณะจากเซิร์ฟเวอร์</summary>
    public static class OnlineBoards
    {
        public const string BoardTamer = "tamer_level";
        public const string BoardPower = "partner_power";

        /// <summary>
        /// The returned query is still empty; it fills in later, after the server replies.
        /// </summary>
        public static RankQuery FetchRank(string board, int limit)
        {
            var q = new RankQuery { Board = board };
            RunRank(q, limit);
            return q;
        }

        public static ProfileQuery FetchProfile(string playerId)
        {
            var q = new ProfileQuery { PlayerId = playerId };
            RunProfile(q);
            return q;
        }

        /// <summary>
        /// Being async void, nothing can reach the caller, so every exception is caught and turned
        /// into Error and finally marks the query Done.
        /// </summary>
        static async void RunRank(RankQuery q, int limit)
        {
            try
            {
                // Offline ends here with a localized error; the finally block still sets Done.
                if (!ServerSync.Active) { q.Error = Loc.T("ออฟไลน์", "Offline"); return; }
                ServerReply reply = await ServerApi.CallAsync("leaderboard",
                    "{\"board\":\"" + q.Board + "\",\"limit\":" + limit + "}");
                if (!reply.Ok || reply.Response == null || !reply.Response.ok)
                {
                    // Error text preference: the server's own error message first, then the
                    // transport error, then a generic localized message.
                    q.Error = reply.Response != null && !string.IsNullOrEmpty(reply.Response.error) ? reply.Response.error : (reply.Error ?? Loc.T("ไม่ทราบสาเหตุ", "Unknown error"));
                    return;
                }
                // Read once so every row is compared against the same id.
                string me = CloudSync.PlayerId;
                if (reply.Response.entries != null)
                    foreach (var e in reply.Response.entries)
                        q.Rows.Add(new RankRow { rank = e.rank, playerId = e.playerId, name = e.name, gender = e.gender, score = e.score, level = e.level, isMe = e.playerId == me });
                // The player's own standing comes separately from the page, so it is known even
                // when they fall outside the requested limit.
                if (reply.Response.me != null && reply.Response.me.found)
                    q.Me = new RankRow { rank = reply.Response.me.rank, score = reply.Response.me.score, isMe = true, playerId = me };
                q.Ok = true;
            }
            catch (Exception ex) { q.Error = ex.Message; }
            finally { q.Done = true; }
        }

        static async void RunProfile(ProfileQuery q)
        {
            try
            {
                if (!ServerSync.Active) { q.Error = Loc.T("ออฟไลน์", "Offline"); return; }
                ServerReply reply = await ServerApi.CallAsync("profile",
                    "{\"playerId\":\"" + q.PlayerId + "\"}");
                if (!reply.Ok || reply.Response == null || !reply.Response.ok)
                {
                    // Unlike RunRank, the server's error text is not used here, only the transport
                    // error or the generic message.
                    q.Error = reply.Error ?? Loc.T("ไม่ทราบสาเหตุ", "Unknown error");
                    return;
                }
                PublicProfile p = reply.Response.profile;
                // A missing profile counts as a successful lookup, so Ok is set with Found left
                // false.
                if (p == null || !p.found) { q.Ok = true; q.Found = false; return; }
                q.Found = true;
                q.Name = p.name;
                q.Gender = p.gender;
                q.TamerLevel = p.tamerLevel;
                q.PartnerCount = p.partnerCount;
                q.EggCount = p.eggCount;
                if (p.partners != null)
                    foreach (var m in p.partners)
                        q.Partners.Add(new ProfilePartner { id = m.id, level = m.level, bond = m.bond, stage = m.stage });
                q.Ok = true;
            }
            catch (Exception ex) { q.Error = ex.Message; }
            finally { q.Done = true; }
        }
    }
}
