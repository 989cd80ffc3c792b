/*
 * Downloads release note YAML over HTTP and parses it into a ReleaseNote. The Japanese URL is used
 * when the language is Japanese, and the English URL for every other language. An empty response
 * gives null. Any exception, including network and parse errors, is logged through the optional
 * shared logger and also gives null, so callers only need a null check.
 */
using System;
using DorvaNor.Logging;
using CampaignEditor;
using System.Net.Http;
using System.Threading.Tasks;
using Serilog;

namespace DorvaNor.Update.Information
{
    public class ReleaseNoteClient
    {
        private HttpClient _client;

        public ReleaseNoteClient(HttpClient client, string releaseNoteJapaneseUrl, string releaseNoteEnglishUrl, ILoggers loggers = null)
        {
            _client = client;

            ReleaseNoteJapaneseUrl = releaseNoteJapaneseUrl;
            ReleaseNoteEnglishUrl = releaseNoteEnglishUrl;
            Loggers = loggers;
        }

        public string ReleaseNoteJapaneseUrl { get; }
        public string ReleaseNoteEnglishUrl { get; }

        private ILoggers Loggers { get; set; }
        /// <summary>
        /// Null when no loggers were passed in, which is why every log call in this class goes
        /// through ?.
        /// </summary>
        public ILogger Logger => Loggers?.SharedLogger;

        public async ValueTask<ReleaseNote> DownlaodReleaseNoteAsync(YceLanguage language)
        {
            try
            {
                var yaml = await _client.GetStringAsync(
                    language == YceLanguage.Japanese
                    ? ReleaseNoteJapaneseUrl
                    : ReleaseNoteEnglishUrl
                );
                if (!string.IsNullOrEmpty(yaml))
                {
                    return ReleaseNote.FromYaml(yaml);
                }
                return null;
            }
            catch (Exception exc)
            {
                // Repeats the same language-to-URL choice as the request, so the log names the
                // address that actually failed.
                Logger?.Error(exc, "リリースノートの取得ができませんでした。{url}", language == YceLanguage.Japanese ? ReleaseNoteJapaneseUrl : ReleaseNoteEnglishUrl);
                return null;
            }
        }
    }
}
