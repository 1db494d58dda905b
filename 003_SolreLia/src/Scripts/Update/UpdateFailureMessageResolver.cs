/*
 * Turns an update exception into one of a fixed set of message resource keys. GetMessageKey checks
 * the exception and then each InnerException in turn, trying the categories in a fixed order at
 * every level. The first match returns, and only a chain with no match at any level yields the
 * unknown key. Content failures are recognized partly by message text, through IsContentFailure.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using UpdateSystem.Services;

namespace SolreLia.Scripts.Update;

/// <summary>
/// 将更新异常归类为稳定的文案资源键；无法归类的异常归入未知错误。
/// </summary>
internal static class UpdateFailureMessageResolver
{
    /// <summary>
    /// Win32 error codes, compared with Win32Exception.NativeErrorCode or with the low word of an
    /// IOException HResult.
    /// </summary>
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorAccessDenied = 5;
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorDiskFull = 112;

    public static string GetMessageKey(Exception exception)
    {
        // An outer match wins over an inner one: an HttpRequestException wrapping a disk-full
        // IOException gives the network key, because the outer level is checked completely first.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is OutOfMemoryException)
            {
                return "TEXT_UPDATE_FAILED_MEMORY";
            }
            if (current is UnauthorizedAccessException or Win32Exception { NativeErrorCode: ErrorAccessDenied })
            {
                return "TEXT_UPDATE_FAILED_PERMISSION";
            }
            // FileNotFoundException and DirectoryNotFoundException are IOExceptions, and this
            // check runs before the IOException branch, so missing paths map here.
            if (current is FileNotFoundException or DirectoryNotFoundException
                || (current is Win32Exception { NativeErrorCode: ErrorFileNotFound or ErrorPathNotFound }))
            {
                return "TEXT_UPDATE_FAILED_FILE_MISSING";
            }
            if (current is IOException io)
            {
                // Win32 failures carried as HRESULTs have the form 0x8007xxxx, so the low 16 bits
                // hold the code; for example, 0x80070070 masks to 112, disk full. IOExceptions
                // with other codes fall through to the checks below.
                int win32 = io.HResult & 0xFFFF;
                if (win32 is ErrorHandleDiskFull or ErrorDiskFull)
                {
                    return "TEXT_UPDATE_FAILED_DISK_FULL";
                }
                if (win32 is ErrorSharingViolation or ErrorLockViolation)
                {
                    return "TEXT_UPDATE_FAILED_FILE_IN_USE";
                }
            }
            if (current is HttpRequestException or HttpIOException
                || HttpRetryPolicy.IsTransient(current))
            {
                return "TEXT_UPDATE_FAILED_NETWORK";
            }
            if (current is InvalidDataException or JsonException || IsContentFailure(current))
            {
                return "TEXT_UPDATE_FAILED_CONTENT";
            }
        }

        return "TEXT_UPDATE_FAILED_UNKNOWN";
    }

    private static bool IsContentFailure(Exception exception)
    {
        if (exception is not InvalidOperationException)
        {
            return false;
        }

        // Matches text ordinally and ignores case, so rewording those exception messages elsewhere
        // changes how they are classified; other InvalidOperationExceptions are not treated as
        // content failures.
        return exception.Message.Contains("Hash mismatch", StringComparison.OrdinalIgnoreCase)
            || exception.Message.Contains("hpatchz failed", StringComparison.OrdinalIgnoreCase)
            || exception.Message.Contains("Missing diff resource", StringComparison.OrdinalIgnoreCase)
            || exception.Message.Contains("Missing file resource", StringComparison.OrdinalIgnoreCase)
            || exception.Message.Contains("Failed to parse", StringComparison.OrdinalIgnoreCase);
    }
}
