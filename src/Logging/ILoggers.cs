/*
 * Carries the caller's Serilog logger; ReleaseNoteClient logs failed downloads to it.
 */
using Serilog;

namespace DorvaNor.Logging
{
    /// <summary>
    /// ライブラリの利用側が渡すロガーの集まり
    /// </summary>
    public interface ILoggers
    {
        ILogger SharedLogger { get; }
    }
}
