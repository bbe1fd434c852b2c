/*
 * Stateless helpers for an updater: they keep a key under HKEY_CURRENT_USER and read values from
 * it, swap a URL's host for an IPv4 address, download a GB2312 list of entries, format byte
 * counts, and compare a local file with a server file. Size and time checks go through Head, which
 * fetches headers only, while the hash check downloads the whole server file. Failed lookups and
 * downloads become null, but HEAD failures reach the caller as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ToolUtils
{
    /// <summary>
    /// 更新程序所用的注册表、地址、文件列表与文件比对工具
    /// </summary>
    public static class ToolUtil
    {
        /// <summary>
        /// 启动器注册表项 (HKEY_CURRENT_USER 下)
        /// </summary>
        public const string PSOBBRegpath = @"Software\SonicTeam\PSOBB";
        /// <summary>
        /// 更新地址的注册表值名
        /// </summary>
        public const string UpdateADDRESS_Regkey = "UpdateADDRESS";

        /// <summary>
        /// 确保启动器注册表项存在，缺失时创建
        /// </summary>
        public static void Check_Reg()
        {
            // CreateSubKey opens the key if it already exists, so repeated calls are harmless; the
            // handle is closed at once because only the key's existence matters.
            Registry.CurrentUser.CreateSubKey(PSOBBRegpath).Close();
        }

        /// <summary>
        /// 读取 HKEY_CURRENT_USER 下的注册表值，项或值缺失时返回 null
        /// </summary>
        public static string GetRegistryValue(string path, string key)
        {
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(path))
            {
                // A missing key gives a null RegistryKey, which using tolerates, and a missing
                // value gives null from GetValue; either way the result is null.
                return regKey?.GetValue(key)?.ToString();
            }
        }

        /// <summary>
        /// 地址中的域名
        /// </summary>
        public static string ExtractDomain(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? uri.Host : null;
        }

        /// <summary>
        /// 域名的 IPv4 地址，无法解析时返回 null
        /// </summary>
        public static string ResolveDomainToIP(string domain)
        {
            try
            {
                // Only the first IPv4 address is used, so a host with only IPv6 addresses yields
                // null, just as a failed lookup does.
                IPAddress ip = Dns.GetHostAddresses(domain).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return ip?.ToString();
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// 把地址中的域名换成 IP，协议、端口和路径不变
        /// </summary>
        public static string ReplaceDomainWithIP(string url, string ip)
        {
            return new UriBuilder(url) { Host = ip }.Uri.AbsoluteUri;
        }

        /// <summary>
        /// 更新地址下某个列表文件的 URL
        /// </summary>
        public static string SafeCombine(string baseUrl, string relativePath)
        {
            return baseUrl.TrimEnd('/') + "/" + relativePath.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// 下载 files.txt (GB2312) 并返回其中的文件，一行一个；读取失败时返回 null
        /// </summary>
        public static string[] ConvertTxtToDataSet(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    string text = Encoding.GetEncoding("GB2312").GetString(client.DownloadData(url));
                    List<string> entries = new List<string>();
                    // Splitting on both CR and LF handles either line ending; the empty piece
                    // between \r and \n is dropped by the length check.
                    foreach (string line in text.Split('\r', '\n'))
                    {
                        // Whitespace is trimmed before quotes, so a line of  "a.bin"  gives a.bin,
                        // and a quoted empty string is skipped like a blank line.
                        string entry = line.Trim().Trim('"');
                        if (entry.Length > 0)
                        {
                            entries.Add(entry);
                        }
                    }
                    // An empty list gives an empty array rather than null, so callers can tell it
                    // from a failed download.
                    return entries.ToArray();
                }
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>
        /// 文件大小的显示文字
        /// </summary>
        public static string GetFileSize(long bytes)
        {
            string[] units = { "KB", "MB", "GB" };
            if (bytes < 1024)
            {
                return bytes + " bytes";
            }
            double size = bytes / 1024.0;
            int unit = 0;
            // The loop stops at GB, so larger sizes stay in GB; 1536 gives 1.50 KB, and 5,242,880
            // goes 5120 KB then 5.00 MB.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return $"{size:F2} {units[unit]}";
        }

        /// <summary>
        /// 服务器文件大小的显示文字
        /// </summary>
        public static string GetFileSizeFromWeb(string url)
        {
            using (HttpWebResponse response = Head(url))
            {
                // ContentLength is -1 when the server sends no length, which takes the bytes
                // branch and shows "-1 bytes".
                return GetFileSize(response.ContentLength);
            }
        }

        /// <summary>
        /// 本地文件与服务器文件大小相同时返回 true，并给出服务器文件的修改时间
        /// </summary>
        public static bool CompareFileSizeAndTime(string localFile, string url, out DateTime newfile_time)
        {
            using (HttpWebResponse response = Head(url))
            {
                newfile_time = response.LastModified;
                // Only lengths are compared, so equal-sized files with different content count as
                // the same; a missing local file throws from Length.
                return new FileInfo(localFile).Length == response.ContentLength;
            }
        }

        /// <summary>
        /// 本地文件与服务器文件内容的 SHA-256 相同时返回 true
        /// </summary>
        public static bool CompareFilesBySha256(string localFile, string url)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (WebClient client = new WebClient())
            using (FileStream local = File.OpenRead(localFile))
            using (Stream remote = client.OpenRead(url))
            {
                // One SHA256 instance hashes both streams because ComputeHash starts fresh on each
                // call.
                return sha256.ComputeHash(local).SequenceEqual(sha256.ComputeHash(remote));
            }
        }

        /// <summary>
        /// A non-success status makes GetResponse throw WebException, which neither size helper
        /// catches.
        /// </summary>
        private static HttpWebResponse Head(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "HEAD";
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
