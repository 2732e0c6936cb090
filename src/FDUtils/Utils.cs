using System;
using System.Text;

namespace FDUtils;

/// <summary>
/// Hex and checksum helpers for IFSF framing. Characters map one to one onto bytes (Latin-1), so a
/// message of n characters is n bytes and 2n hex digits.
/// </summary>
public static class Utils
{
    public static string MD5(string text) =>
        Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.Latin1.GetBytes(text)));

    public static string CharStringToHexString(string text) => Convert.ToHexString(Encoding.Latin1.GetBytes(text));

    public static string HexStringToCharString(string hex) => Encoding.Latin1.GetString(Convert.FromHexString(hex));

    public static string ByteArrayToHexString(byte[] bytes) => Convert.ToHexString(bytes);

    public static byte[] ConvertHexStringToByteArray(string hex) => Convert.FromHexString(hex);
}
