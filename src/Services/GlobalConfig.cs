namespace BelbeRex.Services;

/// <summary>
/// Names, labels and clipboard formats shared by CrashLogger and ClipboardImageService.
/// </summary>
public static class GlobalConfig
{
    // Folders under the application data directories.
    public const string APP_DIR = "BelbeRex";
    public const string LOG_DIR = "Logs";
    public const string TEMP_DIR = "Temp";
    public const string TEMP_PREFIX = "clip_";
    /// <summary>
    /// Search pattern that matches every temp image file, used to delete older ones before a new
    /// one is written.
    /// </summary>
    public const string TEMP_PNG = TEMP_PREFIX + "*" + PNG;

    // Crash log files and the message shown after a crash.
    public const string CRASH_PREFIX = "crash_";
    public const string LOG = ".log";
    public const string CRASH_MSG = "BelbeRex ran into an unexpected error:\n";
    public const string CRASH_MSG_SAVED = "\n\nThe details were saved to:\n";
    public const string CRASH_MSG_SUFFIX = "";
    public const string CRASH_MSG_CAPTION = "BelbeRex";

    // Sources written into the log.
    public const string UNHANDLED = "Unhandled";
    public const string TASK = "Task";
    public const string UI = "UI";
    public const string CLIPBOARD_IMAGE_AS_FILE = "Clipboard image as file";
    public const string CLIPBOARD_READ_IMAGE = "Clipboard read image";

    // Image file extensions, lower case with the dot.
    public const string PNG = ".png";
    public const string JPG = ".jpg";
    public const string JPEG = ".jpeg";
    public const string BMP = ".bmp";
    public const string GIF = ".gif";
    public const string TIF = ".tif";
    public const string TIFF = ".tiff";
    public const string WEBP = ".webp";

    // Clipboard formats.
    public const string DOUBLE_NULL_TERMINATE = "\0\0";
    /// <summary>
    /// Two names for the same PNG data. Both are written and both are read back.
    /// </summary>
    public const string PNG_FORMAT = "PNG";
    public const string CF_PNG = "image/png";
    public const string PREFERRED_DROP_EFFECT = "Preferred DropEffect";
}
