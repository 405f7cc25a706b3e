/*
 * Defines the message type names as string constants, grouped by direction between client and
 * server. Every value is distinct across both groups, so a type name alone tells which group it
 * belongs to.
 */
namespace SesliAsistan.Protocol;

/// <summary>
/// Mesaj türü adları — **sabit metin** olarak tutulur, enum DEĞİL.
/// </summary>
public static class MessageTypes
{
    // İstemci → Sunucu
    public const string Hello = "hello";
    public const string Chat = "chat";
    public const string Cancel = "cancel";
    public const string Reset = "reset";
    public const string Ptt = "ptt";
    public const string Transcribe = "transcribe";
    public const string Correct = "correct";
    public const string Ping = "ping";
    /// <summary>
    /// Multiword names become lowercase hyphenated text, e.g. ToolResult is "tool-result" and
    /// PowerRequest is "power-request".
    /// </summary>
    public const string ToolResult = "tool-result";
    public const string PairStart = "pair-start";
    public const string PcInfo = "pc-info";
    public const string PowerRequest = "power-request";
    public const string PowerReport = "power-report";
    public const string WakerReport = "waker-report";
    public const string PermissionOpen = "permission-open";
    public const string UpdateCheck = "update-check";

    // Sunucu → İstemci
    public const string Welcome = "welcome";
    public const string Delta = "delta";
    public const string Done = "done";
    public const string Error = "error";
    public const string Transcript = "transcript";
    public const string Corrected = "corrected";
    public const string Pong = "pong";
    public const string ToolCall = "tool-call";
    public const string PairCode = "pair-code";
    public const string PcStatus = "pc-status";
    public const string PairBundle = "pair-bundle";
    public const string PowerState = "power-state";
    /// <summary>
    /// Its action values come from PowerActions, while power-report statuses come from
    /// PowerReportStatus.
    /// </summary>
    public const string PowerCommand = "power-command";
    public const string WakerCommand = "waker-command";
    public const string UpdateInfo = "update-info";
    public const string AccountStatus = "account-status";
}
