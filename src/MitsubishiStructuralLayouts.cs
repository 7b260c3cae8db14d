/*
 * Finds one fixed table layout inside a raw byte image by scanning for known patterns. Each entry
 * of the static list is decoded once into a big-endian word array of expected codes plus literal
 * prefix and suffix bytes. Match tries every entry at every two-byte step in the buffer. A
 * candidate needs the prefix just before it, the suffix right after four consecutive word arrays,
 * a first array that agrees with the entry's codes, and the other three arrays must pass shape
 * checks. It returns null when nothing fits, one MitsubishiAxisMatch when a single location fits,
 * and throws when two different fits appear.
 */
using System;
using System.IO;
namespace TortaTra {
/// <summary>
/// Decoded form of one layout entry; all three arrays are filled in the constructor and the
/// readonly fields cannot be reassigned afterwards.
/// </summary>
internal sealed class MitsubishiLayout {
    /// <summary>
    /// Expected 16-bit codes, one per row; its length n sets the size of each of the four arrays
    /// that Match checks.
    /// </summary>
    internal readonly ushort[] Codes;
    /// <summary>
    /// Bytes that must sit immediately before the code array.
    /// </summary>
    internal readonly byte[] Prefix;
    /// <summary>
    /// Bytes that must follow directly after the fourth array, that is 8 × n bytes after the code
    /// array starts.
    /// </summary>
    internal readonly byte[] Suffix;
    /// <summary>
    /// Decodes base64 text. A malformed string makes Convert.FromBase64String throw
    /// FormatException, and because the entries are built in a static field initializer, that would
    /// surface as a TypeInitializationException on first use of the list.
    /// </summary>
    internal MitsubishiLayout(string axis, string prefix, string suffix) {
        byte[] axisBytes = Convert.FromBase64String(axis);
        Codes = new ushort[axisBytes.Length / 2];
        for (int i = 0; i < Codes.Length; i++) {
            // Big-endian pairing: bytes 0x12, 0x34 become 0x1234 (4660). An odd trailing byte is
            // dropped because the word count is Length / 2.
            Codes[i] = (ushort)(axisBytes[2 * i] * 256 + axisBytes[2 * i + 1]);
        }
        Prefix = Convert.FromBase64String(prefix);
        Suffix = Convert.FromBase64String(suffix);
    }
}
/// <summary>
/// Holds the fixed layout list and the scanner that searches a buffer for it; it keeps no mutable
/// state, so Match depends only on its argument.
/// </summary>
internal static class MitsubishiStructuralLayouts {
    /// <summary>
    /// Candidate layouts, tried in order. Several entries share the same code list but carry
    /// different prefixes, which is why Match treats a second hit with equal codes at the same
    /// start as the same find.
    /// </summary>
    private static readonly MitsubishiLayout[] Layouts = new MitsubishiLayout[] {
        new MitsubishiLayout("BkMGQgZTBlIBGAEXAHMAcgGDAYIBkwGSAZEBCAEHAQYiKSIoISQhIyEiISghKCEnITghOCE4AQMBAgEBBAYEBSFIIUchUSFQEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2AjQCmQQCBAEkEwQDABYDAQMCAwMDBAIZ0HPRkNEJ0QHRAtEXwRTRCNER0ATREACJAIgScgYHBgYGBQUCEnMSdBJ1ARMBEgEjASIGOCEYFiYWJSQnJCYGMAYEBRMFRgVFBCgEJxQoFCckVSRUJFMFOAU3BgMFURVxFWQUmRSXBCAUmABIAEcSmBKZEnYlLxJ3IjkiOCJTIlIBMAE0IpcBNQYCFggWCAUVBRUGIhAgECAGJwYnA4EGTAaDIBAgCQYgJGMVZRVmwSHBUdAFFDAUKSRKAhcHEwcSIDgEIhQkFCMUIiVlJWTDFw==",
            "AAAAAAAAAAAAAQNQA1ABUAAAAAADUANQAEAAAAAAAAAAAAAAA1AAAAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAANQAqgAAANQA1ADUAAAAqgCqAKoAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAUAAAAAAAUABQAFAAUAAAAAAAAAIEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAFAAAAAAAAAAAAAAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAAA==",
            "QAAEAEAABABAAAQAQAAEAEAABABAAAQAQAAEAEAABAA="),
        new MitsubishiLayout("BWMFYgZDBkIGUwZSARgBFwEWAHMAcgGDAYIBkwGSAZEBCAEHAQYiKSIoISQhIyEiISghKCEnITghOCE4AQMBAgEBBAYEBSFIIUchUSFQEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2AjQCmQQCBAEkEwQDABYDAQMCAwMDBAIZ0HPRkNEJ0QHRAtEXwRTRCNER0ATREACJAIgScgYHBgYGBQUCEnMSdBJ1ARMBEgEjASIGOCEYFiYWJRYnJCckJgYwBgQSEAUTBUYFRQQoBCcUKBQnJFUkVCRTBTgFNyDOIM0GAwVRFXEVZBSZFJcUlgQgFJgASABHEpgSmRVGFjkSdiUvEnciOSI4IlMiUgEwATQilwE1BgIg0CDPFggWCAUVBRUGIhAgECAGJwYnA4EGTAaDIBAgCQYgJGMkSsFR0AUCFwcTBxI=",
            "AAEDUAAAAAAAAAAAAAAAAAABA1ADUAFQAAAAAANQA1AAQAAAAAAAAAAAAAADUAAAAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA1ACqAAAA1ADUANQAAACqAKoAqgAAAAAAAAAAAAAAAAAAAAAA1AAAAAAAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAFAAAAAAAAAAUABQAFAAUAAAAAAAAAAAAAACBAAAAAAAAAAAAAAAAAAAAAAAAAAAACoAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAUAAAAAAAAABAAAAAAA==",
            "AABAAAQAQAAEAEAABABAAAQAQAAEAEAABABAAAQAQAA="),
        new MitsubishiLayout("BWMFYgVhBkMGQgZTBlIBGAEXARYBEwESAYMBggGTAZIBkQEIAQcBBiIpIigiJyEkISMhIiEoISghJyE4ITghOAEDAQIBAQQGBAUhSCFHEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2JTUlNAI0ApkEAgQBBAQEAyQTBAMTghOBBoYAFgMBAwIDAwMEAhnQc9GQ0QnRAdEC0RcAiQCIEnIGBwYGBgUFAwUCBQEScxJ0EnUAcwByASMBIgY4IRghGRYmFiUWJyAQIAkGMAYEEhAFEwQoBCcEOAQ3FCgUJxRzFHIUdRR0BHMEcgCAAHkGAwVRFXEVZBSZFJcUlgQgFJgASABHEpgSmRVGFjkSdiUvEncWCBYIBRUFFQ==",
            "A1ADUAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAEAAQABAAAAAAAAAAAAAAAAQABA1AAAAAAAAAAAAAAAAAAAQNQA1ABUANQA1ADUANQAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAQAAAAAAAAAAAAEAAAAAAAAAAAAAAAADUAKoAAADUANQA1AAAAAAAAACqAKoAqgAAAAAAAAAAAAAAAAAAANQA1ADUAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAANQA1ADUAAAAAAAAAAAAgQAAAAAAAAAAA==",
            "QAAEAEAABABAAAQAQAAEAEAABABAAAQAQAAEAEAABAA="),
        new MitsubishiLayout("BWMFYgZDBkIGUwZSARgBFwEWARMBEgGDAYIBkwGSAZEBCAEHAQYiKSIoISQhIyEiISghKCEnITghOCE4AQMBAgEBBAYEBSFIIUchUSFQEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2AjQCmQQCBAEkEwQDABYDAQMCAwMDBAIZ0HPRkNEJ0QHRAtEX0QPRCNER0QYAiQCIEnIGBwYGBgUFAhJzEnQSdQBzAHIBIwEiBjghGBYmFiUWJyAQIAkGMAYEEhAFEwVGBUUEKAQnFCgUJyRVJFQUdRR0IM4gzQYDBVEVcRVkFJkUlxSWBCAUmABIAEcSmBKZFUYWORJ2JS8SdyI5IjgiUyJSATABNCKXATUGMSDQIM8WCBYIBRUFFQYiICAgGSAYIBcDgQZMBk0kJyQmBiA=",
            "AAQAAAAAAAAAAAAAAAEAAQABAAEDUAAAAAAAAAAAAAAAAAABA1ADUAFQAAAAAANQA1AAQAAAAAAAAAAAAAADUAAAAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAANQAqgAAANQA1ADUAAAAqgCqAKoAAAAAAAAAAAAAAAAAAAAAANQAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAUAAAAAAAAABQAFAAUABQAAAAAAAAAAAAAAIEAAAAAAAAAAAAAAAAAAAAAAAAAAAAKgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==",
            "AABAAAQAQAAEAEAABABAAAQAQAAEAEAABABAAAQAQAA="),
        new MitsubishiLayout("BWMFYgZDBkIGUwZSARgBFwEWARMBEgGDAYIBkwGSAZEBCAEHAQYiKSIoISQhIyEiISghKCEnITghOCE4AQMBAgEBBAYEBSFIIUchUSFQEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2AjQCmQQCBAEkEwQDABYDAQMCAwMDBAIZ0HPRkNEJ0QHRAtEX0QPRCNER0QYAiQCIEnIGBwYGBgUFAhJzEnQSdQBzAHIBIwEiBjghGBYmFiUWJyAQIAkGMAYEEhAFEwVGBUUEKAQnFCgUJyRVJFQUdRR0IM4gzQYDBVEVcRVkFJkUlxSWBCAUmABIAEcSmBKZFUYWORJ2JS8SdyI5IjgiUyJSATABNCKXATUGMSDQIM8WCBYIBRUFFQYiICAgGSAYIBcDgQZMBk0kJyQmBiA=",
            "AAQAAAAAAAAAAAAAAAEAAQABAAEDUAAAAAAAAAAAAAAAAAABA1ADUAFQA1ADUANQA1AAQAAAAAAAAAAAAAAAAQAAAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAANQAqgAAANQA1ADUAAAAqgCqAKoAAAAAAAAAAAAAAAAA1ADUANQAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAUAAAAAAAAABQAFAAUABQAFAAAAAAAAAAAAIEAAAAAAAAAAAAAAAAAAAAAAAAAAAAKgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==",
            "AABAAAQAQAAEAEAABABAAAQAQAAEAEAABABAAAQAQAA="),
        new MitsubishiLayout("BWMFYgZDBkIGUwZSARgBFwEWARMBEgGDAYIBkwGSAZEBCAEHAQYiKSIoISQhIyEiISghKCEnITghOCE4AQMBAgEBBAYEBSFIIUchUSFQEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2AjQCmQQCBAEkEwQDABYDAQMCAwMDBAIZ0HPRkNEJ0QHRAtEX0QPRCNER0QYAiQCIEnIGBwYGBgUFAhJzEnQSdQBzAHIBIwEiBjghGBYmFiUWJyAQIAkGMAYEEhAFEwVGBUUEKAQnFCgUJyRVJFQUdRR0IM4gzQYDBVEVcRVkFJkUlxSWBCAUmABIAEcSmBKZFUYWORJ2JS8SdyI5IjgiUyJSATABNCKXATUGMSDQIM8WCBYIBRUFFQYiICAgGSAYIBcDgQZMBk0kJyQmBiA=",
            "AAQAAAAAAAAAAAAAAAEAAQABAAEDUAAAAAAAAAAAAAAAAAABA1ADUAFQAAAAAANQA1AAAAAAAAAAAAAAAAADUAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAANQAqgAAANQA1ADUAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAANQAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAFAAUABQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAKgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==",
            "AABAAAQAQAAEAEAABABAAAQAQAAEAEAABABAAAQAQAA="),
        new MitsubishiLayout("BWMFYgZDBkIGUwZSARgBFwEWAHMAcgGDAYIBkwGSAZEBCAEHAQYiKSIoISQhIyEiISghKCEnITghOCE4AQMBAgEBBAYEBSFIIUchUSFQEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2AjQCmQQCBAEkEwQDABYDAQMCAwMDBAIZ0HPRkNEJ0QHRAtEXwRTRCNER0ATREACJAIgScgYHBgYGBQUCEnMSdBJ1ARMBEgEjASIGOCEYFiYWJRYnJCckJgYwBgQSEAUTBUYFRQQoBCcUKBQnJFUkVCRTBTgFNyDOIM0GAwVRFXEVZBSZFJcUlgQgFJgASABHEpgSmRVGFjkSdiUvEnciOSI4IlMiUgEwATQilwE1BgIg0CDPFggWCAUVBRUGIhAgECAGJwYnA4EGTAaDIBAgCQYgJGMkSsFRAhcHEwcS",
            "AAEAAQNQAAAAAAAAAAAAAAAAAAEDUANQAVAAAAAAA1ADUABAAAAAAAAAAAAAAANQAAAAAAAAAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAADUAKoAAADUANQA1AAAAKoAqgCqAAAAAAAAAAAAAAAAAAAAAADUAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAUAAAAAAAAABQAFAAUABQAAAAAAAAAAAAAAIEAAAAAAAAAAAAAAAAAAAAAAAAAAAAKgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABQAAAAAABAAAAAAA==",
            "QAAEAEAABABAAAQAQAAEAEAABABAAAQAQAAEAEAABAA="),
        new MitsubishiLayout("BWMFYgZDBkIGUwZSARgBFwEWARMBEgGDAYIBkwGSAZEBCAEHAQYiKSIoISQhIyEiISghKCEnITghOCE4AQMBAgEBBAYEBSFIIUchUSFQEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2AjQCmQQCBAEkEwQDABYDAQMCAwMDBAIZ0HPRkNEJ0QHRAtEX0QPRCNER0QYAiQCIEnIGBwYGBgUFAhJzEnQSdQBzAHIBIwEiBjghGBYmFiUWJyAQIAkGMAYEEhAFEwVGBUUEKAQnFCgUJyRVJFQUdRR0IM4gzQYDBVEVcRVkFJkUlxSWBCAUmABIAEcSmBKZFUYWORJ2JS8SdyI5IjgiUyJSATABNCKXATUGMSDQIM8WCBYIBRUFFQYiICAgGSAYIBcDgQZMBk0kJyQmBiAkYw==",
            "AAAAAAAAAAAAAAABAAEAAQABA1AAAAAAAAAAAAAAAAAAAQNQA1ABUAAAAAADUANQAEAAAAAAAAAAAAAAA1AAAAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAADUAKoAAADUANQA1AAAAKoAqgCqAAAAAAAAAAAAAAAAAAAAAADUAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAFAAAAAAAAAAUABQAFAAUAAAAAAAAAAAAAACBAAAAAAAAAAAAAAAAAAAAAAAAAAAACoAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAUA==",
            "AABAAAQAQAAEAEAABABAAAQAQAAEAEAABABAAAQAQAA="),
        new MitsubishiLayout("BWMFYgZDBkIGUwZSARgBFwEWAHMAcgGDAYIBkwGSAZEBCAEHAQYiKSIoISQhIyEiISghKCEnITghOCE4AQMBAgEBBAYEBSFIIUchUSFQEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2AjQCmQQCBAEkEwQDABYDAQMCAwMDBAIZ0HPRkNEJ0QHRAtEXwRTRCNER0ATREACJAIgScgYHBgYGBQUCEnMSdBJ1ARMBEgEjASIGOCEYFiYWJRYnJCckJgYwBgQSEAUTBUYFRQQoBCcUKBQnJFUkVCRTBTgFNyDOIM0GAwVRFXEVZBSZFJcUlgQgFJgASABHEpgSmRVGFjkSdiUvEnciOSI4IlMiUgEwATQilwE1BgIg0CDPFggWCAUVBRUGIhAgECAGJwYnA4EGTAaDIBAgCQYgJGMkSsFR0AUCFwcTBxI=",
            "AAEDUAAAAAAAAAAAAAAAAAABA1ADUAAAAAAAAANQA1AAQAAAAAAAAAAAAAADUAAAAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA1ADUANQAAACqAKoAqgAAAAAAAAAAAAAAAAAAAAAA1AAAAAAAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAFAAAAAAAAAAUAAAAAAAUAAAAAAAAAAAAAACBAAAAAAAAAAAAAAAAAAAAAAAAAAAACoAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAUAAAAAAAAABAAAAAAA==",
            "AABAAAQAQAAEAEAABABAAAQAQAAEAEAABABAAAQAQAA="),
        new MitsubishiLayout("BWMFYgZDBkIGUwZSARgBFwEWARMBEgGDAYIBkwGSAZEBCAEHAQYiKSIoISQhIyEiISghKCEnITghOCE4AQMBAgEBBAYEBSFIIUchUSFQEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2AjQCmQQCBAEkEwQDABYDAQMCAwMDBAIZ0HPRkNEJ0QHRAtEX0QPRCNER0QYAiQCIEnIGBwYGBgUFAhJzEnQSdQBzAHIBIwEiBjghGBYmFiUWJyAQIAkGMAYEEhAFEwVGBUUEKAQnFCgUJyRVJFQUdRR0IM4gzQYDBVEVcRVkFJkUlxSWBCAUmABIAEcSmBKZFUYWORJ2JS8SdyI5IjgiUyJSATABNCKXATUGMSDQIM8WCBYIBRUFFQYiICAgGSAYIBcDgQZMBk0kJyQmBiAkYw==",
            "AAAAAAAAAAAAAAABAAEAAQABA1AAAAAAAAAAAAAAAAAAAQNQA1ABUANQA1ADUANQAEAAAAAAAAAAAAAAAAEAAAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAADUAKoAAADUANQA1AAAAKoAqgCqAAAAAAAAAAAAAAAAANQA1ADUAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAFAAAAAAAAAAUABQAFAAUABQAAAAAAAAAAACBAAAAAAAAAAAAAAAAAAAAAAAAAAAACoAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAUA==",
            "AABAAAQAQAAEAEAABABAAAQAQAAEAEAABABAAAQAQAA="),
        new MitsubishiLayout("BWMFYgZDBkIGUwZSARgBFwEWARMBEgGDAYIBkwGSAZEBCAEHAQYiKSIoISQhIyEiISghKCEnITghOCE4AQMBAgEBBAYEBSFIIUchUSFQEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2AjQCmQQCBAEkEwQDABYDAQMCAwMDBAIZ0HPRkNEJ0QHRAtEX0QPRCNER0QYAiQCIEnIGBwYGBgUFAhJzEnQSdQBzAHIBIwEiBjghGBYmFiUWJyAQIAkGMAYEEhAFEwVGBUUEKAQnFCgUJyRVJFQUdRR0IM4gzQYDBVEVcRVkFJkUlxSWBCAUmABIAEcSmBKZFUYWORJ2JS8SdyI5IjgiUyJSATABNCKXATUGMSDQIM8WCBYIBRUFFQYiICAgGSAYIBcDgQZMBk0kJyQmBiA=",
            "AAQAAAAAAAAAAAAAAAEAAQABAAEDUAAAAAAAAAAAAAAAAAABA1ADUAFQAAAAAANQA1AAAAAAAAAAAAAAAAADUAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAANQAqgAAANQA1ADUAAAAqgCqAKoAAAAAAAAAAAAAAAAAAAAAANQAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAUAAAAAAAAABQAAAAAABQAAAAAAAAAAAAAAIEAAAAAAAAAAAAAAAAAAAAAAAAAAAAKgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==",
            "AABAAAQAQAAEAEAABABAAAQAQAAEAEAABABAAAQAQAA="),
        new MitsubishiLayout("BWMFYgVhBkMGQgZTBlIBGAEXARYBEwESAYMBggGTAZIBkQEIAQcBBiIpIigiJyEkISMhIiEoISghJyE4ITghOAEDAQIBAQQGBAUhSCFHEgMCAQIDAgQCAiFGIUkSBAYpBigAkwNAA0EDNQM2JTUlNAI0ApkEAgQBBAQEAyQTBAMTghOBBoYAFgMBAwIDAwMEAhnQc9GQ0QnRAdEC0RcAiQCIEnIGBwYGBgUFAwUCBQEScxJ0EnUAcwByASMBIgY4IRghGRYmFiUWJyAQIAkGMAYEEhAFEwQoBCcEOAQ3FCgUJxRzFHIUdRR0BHMEcgCAAHkGAwVRFXEVZBSZFJcUlgQgFJgASABHEpgSmRVGFjkSdiUvEncWCBYIBRUFFQ==",
            "A1ADUAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAEAAQABAAAAAAAAAAAAAAAAQABA1AAAAAAAAAAAAAAAAAAAQNQA1ABUANQA1ADUANQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAADUAKoAAADUANQA1AAAAAAAAACqAKoAqgAAAAAAAAAAAAAAAAAAANQA1ADUAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAANQA1ADUAAAAAAAAAAAAgQAAAAAAAAAAA==",
            "QAAEAEAABABAAAQAQAAEAEAABABAAAQAQAAEAEAABAA=")
    };
    /// <summary>
    /// Compares reference against data starting at start. An out-of-range start, whether negative
    /// or one where reference would run past the end, yields false instead of throwing, so callers
    /// can probe near the buffer edges.
    /// </summary>
    private static bool Equal(byte[] data, int start, byte[] reference) {
        if (start < 0 || start > data.Length - reference.Length) {
            return false;
        }
        for (int i = 0; i < reference.Length; i++) {
            if (data[start + i] != reference[i]) {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Reads the big-endian word at p; the caller must keep p + 1 inside data, which the scan
    /// bounds in Match guarantee for every read.
    /// </summary>
    private static int Word(byte[] data, int p) {
        return data[p] * 256 + data[p + 1];
    }
    /// <summary>
    /// Scans data for every layout and returns the single structural match or null. It does not
    /// return at the first hit: the whole buffer is searched so that a second, different hit can be
    /// detected.
    /// </summary>
    internal static MitsubishiAxisMatch Match(byte[] data) {
        // Carries across layouts, so a hit from an earlier layout conflicts with a different hit
        // from a later one.
        MitsubishiAxisMatch found = null;
        foreach (MitsubishiLayout layout in Layouts) {
            int n = layout.Codes.Length;
            int arrayBytes = 2 * n;
            // Last start at which the four arrays (4 × 2n bytes) and the suffix still fit. If data
            // is too short, this falls below the prefix length and the loop body never runs.
            int maximumStart = data.Length - (4 * arrayBytes) - layout.Suffix.Length;
            // Starts at the prefix length so the prefix fits before p, and steps two bytes so
            // candidates stay word-aligned relative to that start.
            for (int p = layout.Prefix.Length; p <= maximumStart; p += 2) {
                // The byte checks on the prefix and suffix run first, before any per-row word
                // comparison.
                if (!Equal(data, p - layout.Prefix.Length, layout.Prefix)
                    || !Equal(data, p + 4 * arrayBytes, layout.Suffix)) {
                    continue;
                }
                bool codesMatch = true;
                for (int i = 0; i < n; i++) {
                    int value = Word(data, p + i * 2);
                    // A zero word matches any code, so a row left blank in the image does not
                    // reject the layout; any other value must equal the layout's code exactly.
                    if (value != 0 && value != layout.Codes[i]) {
                        codesMatch = false;
                        break;
                    }
                }
                if (!codesMatch) {
                    continue;
                }
                // Shape checks on the three arrays after the codes, read here as off2, on2 and
                // on3; a candidate that passes the code test can still be rejected here.
                int asymmetricSwitchPoints = 0;
                int highSwitchEndpoints = 0;
                for (int i = 0; i < n; i++) {
                    int off2 = Word(data, p + arrayBytes + i * 2);
                    int on2 = Word(data, p + 2 * arrayBytes + i * 2);
                    int on3 = Word(data, p + 3 * arrayBytes + i * 2);
                    // Counts rows where the first and third following arrays disagree while both
                    // are non-zero.
                    if (off2 != on3 && off2 != 0 && on3 != 0) {
                        asymmetricSwitchPoints++;
                    }
                    // Counts rows of the middle following array that hold 0 or 0xFFFF.
                    if (on2 == 0 || on2 == 0xffff) {
                        highSwitchEndpoints++;
                    }
                }
                // Integer thresholds: with n = 100, more than 5 disagreeing rows rejects, and
                // fewer than 20 rows at 0 or 0xFFFF rejects. For n below 20 the first limit is 0,
                // so a single disagreement rejects; for n below 5 the second limit is 0 and always
                // passes.
                if (asymmetricSwitchPoints > n / 20 || highSwitchEndpoints < n / 5) {
                    continue;
                }
                // A second accepted hit is tolerated only when it is the same location: equal
                // start and an identical code list, as can happen when another entry with the same
                // codes also fits there.
                if (found != null) {
                    bool sameLocation = found.Start == p && found.Profile.Codes.Length == n;
                    if (sameLocation) {
                        for (int i = 0; i < n; i++) {
                            if (found.Profile.Codes[i] != layout.Codes[i]) {
                                sameLocation = false;
                                break;
                            }
                        }
                    }
                    // The duplicate is skipped, leaving the first-found match, with its prefix and
                    // suffix, in place.
                    if (sameLocation) {
                        continue;
                    }
                    // Any other second hit, at a different start or with different codes, aborts
                    // the scan with InvalidDataException, so the caller gets no match at all
                    // instead of an arbitrary choice.
                    throw new InvalidDataException("พบแกน DTC Mitsubishi มากกว่าหนึ่งชุด ไม่เลือกตำแหน่งอัตโนมัติ");
                }
                // Copies the three arrays that follow the code array, 3 × 2n bytes, into a new
                // array; later changes to data do not affect it.
                byte[] tail = new byte[3 * arrayBytes];
                Array.Copy(data, p + arrayBytes, tail, 0, tail.Length);
                // Start is the code array's offset, not the prefix's. SwitchStride is the byte
                // size of one array, so the tail holds three stride-sized arrays at offsets 0,
                // stride and 2 × stride. StructuralOnly is set because the hit came from this
                // shape scan.
                found = new MitsubishiAxisMatch {
                    Start = p,
                    Profile = new MitsubishiAxisProfile {
                        StructuralOnly = true,
                        Name = "Mitsubishi / " + n + " แถว / ตรวจโครงสร้าง 4 ตาราง / OFF เท่านั้น ไม่มีออริสำหรับ ON",
                        Codes = layout.Codes,
                        Prefix = layout.Prefix,
                        Suffix = layout.Suffix,
                        SwitchReference = tail,
                        SwitchStride = arrayBytes,
                        TailLength = tail.Length
                    }
                };
            }
        }
        // Null when no layout passed every check at any start.
        return found;
    }
}
}
