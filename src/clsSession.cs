using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace EbiEbi
{
    /// <summary>
    /// session.json の読込結果
    /// </summary>
    public class SessionLoadResult
    {
        public string SessionId { get; set; }
        public DateTime StartedAt { get; set; }
        public List<EvidenceItem> Items { get; set; } = new List<EvidenceItem>();
    }

    /// <summary>
    /// セッションフォルダの session.json（セッション情報とエビデンス一覧）を読み書きする
    /// </summary>
    public static class clsSession
    {
        private const string SESSION_FILE = "session.json";

        public static void Save(string sessionDir, string sessionId, DateTime startedAt, IList<EvidenceItem> items)
        {
            // The load type is reused as the file shape, so its property names are the JSON keys.
            SessionLoadResult data = new SessionLoadResult
            {
                SessionId = sessionId,
                StartedAt = startedAt,
                Items = new List<EvidenceItem>(items),
            };
            // Overwrites the whole file as UTF-8 without a BOM.
            File.WriteAllText(Path.Combine(sessionDir, SESSION_FILE),
                JsonConvert.SerializeObject(data, Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>
        /// session.json を読む。ファイルが無い・壊れている場合は例外
        /// </summary>
        public static SessionLoadResult Load(string sessionDir)
        {
            string json = File.ReadAllText(Path.Combine(sessionDir, SESSION_FILE), Encoding.UTF8);
            // Empty text or the literal null deserializes to null.
            SessionLoadResult result = JsonConvert.DeserializeObject<SessionLoadResult>(json);
            if (result == null)
                throw new InvalidDataException(SESSION_FILE + " が空です。");
            // An explicit "Items": null in the JSON overrides the initializer.
            if (result.Items == null)
                result.Items = new List<EvidenceItem>();
            return result;
        }
    }
}
