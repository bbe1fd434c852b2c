/*
 * Runs the updater window end to end from a fresh temporary game folder, with the registry update
 * address pointed at a local UpdateServer, and checks the message boxes it shows, the update list,
 * the files it writes and its daily logs. Each test gets its own instance, so the constructor and
 * Dispose wrap every test. The constructor changes the working directory and the registry, and
 * Dispose puts both back. RunUpdater drives the form on its own STA thread and closes each message
 * box as it appears. A final test checks how ToolUtil.SafeCombine builds URLs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PSOBBLauncher;
using ToolUtils;
using Xunit;

namespace PSOBBupdate.Tests
{
    /// <summary>
    /// Runs the updater's window as Program does, in a new game folder, against an UpdateServer
    /// that the registry's update address points at. Needs an X display under Mono.
    /// </summary>
    public sealed class UpdaterTests : IDisposable
    {
        readonly string savedDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// Field initializers run before the constructor body, so this reads the user's real
        /// address before SetAddress overwrites it; Dispose writes it back, or deletes the value if
        /// none existed.
        /// </summary>
        readonly string savedAddress = ToolUtil.GetRegistryValue(ToolUtil.PSOBBRegpath, ToolUtil.UpdateADDRESS_Regkey);
        readonly string root = Path.Combine(Path.GetTempPath(), "psobbupdate-" + Guid.NewGuid().ToString("N"));
        readonly UpdateServer server = new UpdateServer();

        public UpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "game"));
            // The updater resolves list entries and log folders against the working directory, so
            // relative paths in the tests point into this game folder.
            Directory.SetCurrentDirectory(Path.Combine(root, "game"));
            SetAddress(server.Address);
        }

        public void Dispose()
        {
            server.Dispose();
            // The working directory is moved out of root before root is deleted with everything in
            // it.
            Directory.SetCurrentDirectory(savedDirectory);
            Directory.Delete(root, true);
            SetAddress(savedAddress);
        }

        static void SetAddress(string address)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ToolUtil.PSOBBRegpath))
            {
                if (address == null)
                {
                    // Passing false makes deleting an absent value a no-op instead of an
                    // exception.
                    key.DeleteValue(ToolUtil.UpdateADDRESS_Regkey, false);
                }
                else
                {
                    key.SetValue(ToolUtil.UpdateADDRESS_Regkey, address);
                }
            }
        }

        static string Log(string folder)
        {
            // Logs are read from a per-category folder under the game folder, in a file named for
            // today's date, e.g. 20240105.txt.
            return File.ReadAllText("启动器日志\\" + folder + "\\" + DateTime.Today.ToString("yyyyMMdd") + ".txt");
        }

        static byte[] Text(string text)
        {
            // Server files are GB2312 bytes, so Chinese names in files.txt arrive in that
            // encoding.
            return Encoding.GetEncoding("GB2312").GetBytes(text);
        }

        /// <summary>
        /// Runs the updater until it closes, answering each message box it shows; gives their texts,
        /// and the update list as it stood at the first one.
        /// </summary>
        static List<string> RunUpdater(out List<string> listed)
        {
            List<string> messages = new List<string>();
            List<string> shownList = null;
            // WinForms needs an STA thread with its own message loop, and Application.Run blocks
            // until the form closes.
            Thread ui = new Thread(() =>
            {
                更新程序 form = new 更新程序();
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };
                answer.Tick += (sender, e) =>
                {
                    // Every 50 ms, each visible form other than the updater is treated as a
                    // message box: its text is recorded and it is closed, which lets the updater
                    // go on.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                    {
                        // The list is copied only once, at the first box, so later boxes can't
                        // replace it. It stays null if no box ever appears.
                        shownList = shownList ?? form.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToList();
                        // Mono's message box keeps its text here
                        messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                answer.Start();
                Application.Run(form);
                answer.Dispose();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // A hung updater fails the test after 60 seconds instead of blocking the run.
            Assert.True(ui.Join(TimeSpan.FromSeconds(60)), "the updater did not close");
            listed = shownList;
            return messages;
        }

        [Fact]
        public void Start_CreatesTheFormWithItsResources()
        {
            using (更新程序 form = new 更新程序())
            {
                Assert.NotNull(form.BackgroundImage);
            }
        }

        [Fact]
        public void WithoutAddress_ReportsItAndLogs()
        {
            SetAddress(null);
            // With no registry value, the updater shows exactly one box and writes to the log
            // category named after it.
            Assert.Equal(new[] { "未找到更新地址配置。" }, RunUpdater(out _));
            Assert.Contains("更新地址配置为空或未找到", Log("未找到更新地址配置"));
        }

        [Fact]
        public void Update_DownloadsEveryListedFileOnceAndSkipsPathsOutsideTheGame()
        {
            // The list mixes a quoted name, a blank line, a quoted path with a backslash, and a
            // path that climbs out of the game folder. Only the first two should be fetched.
            server.Files["update/files.txt"] = Text("\"notice.txt\"\r\n\r\n\"数据\\地图.dat\"\r\n../x.txt\r\n");
            server.Files["update/notice.txt"] = Text("server notice");
            server.Files["update/数据/地图.dat"] = new byte[3000];
            server.Files["x.txt"] = Text("outside");

            Assert.Equal(new[] { "更新完成：2个文件" }, RunUpdater(out List<string> listed));
            // Sizes are formatted per file: "server notice" is 13 bytes, and 3000 bytes / 1024 =
            // 2.9297, shown as 2.93 KB.
            Assert.Equal(new[] { "notice.txt 大小: 13 bytes", "数据\\地图.dat 大小: 2.93 KB" }, listed.OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(server.Files["update/notice.txt"], File.ReadAllBytes("notice.txt"));
            Assert.Equal(server.Files["update/数据/地图.dat"], File.ReadAllBytes("数据\\地图.dat"));
            Assert.False(File.Exists(Path.Combine(root, "x.txt")));
            Assert.Contains("文件路径无效 ../x.txt", Log("更新错误"));

            // A second run finds both files already matching, so nothing is listed. The list is
            // empty rather than null because a box still appears.
            Assert.Equal(new[] { "更新完成：0个文件" }, RunUpdater(out listed));
            Assert.Empty(listed);
        }

        [Fact]
        public void Update_TakesResizedFilesAndOlderFilesWhoseHashDiffers()
        {
            server.Files["update/files.txt"] = Text("older.txt\r\nnewer.txt\r\nresized.txt\r\nsame.txt\r\n");
            foreach (string name in new[] { "older.txt", "newer.txt", "resized.txt", "same.txt" })
            {
                server.Files["update/" + name] = Text("server " + name);
            }
            // older.txt and newer.txt match the server's size (16 bytes) but differ in case.
            // newer.txt keeps its current write time, while older.txt is dated a day before the
            // server's, so only older.txt is fetched. resized.txt differs in size. same.txt is
            // older but identical, so the count is 2.
            File.WriteAllText("older.txt", "SERVER OLDER.TXT");
            File.WriteAllText("newer.txt", "SERVER NEWER.TXT");
            File.WriteAllText("resized.txt", "old");
            File.WriteAllText("same.txt", "server same.txt");
            File.SetLastWriteTimeUtc("older.txt", UpdateServer.LastModified.AddDays(-1));
            File.SetLastWriteTimeUtc("same.txt", UpdateServer.LastModified.AddDays(-1));

            Assert.Equal(new[] { "更新完成：2个文件" }, RunUpdater(out _));
            Assert.Equal("server older.txt", File.ReadAllText("older.txt"));
            Assert.Equal("SERVER NEWER.TXT", File.ReadAllText("newer.txt"));
            Assert.Equal("server resized.txt", File.ReadAllText("resized.txt"));
        }

        [Fact]
        public void Update_WithoutFileList_Reports404()
        {
            List<string> messages = RunUpdater(out _);
            Assert.Single(messages);
            // The 404 message holds the full list URL, and \d+ allows for the server's port, which
            // changes from run to run.
            Assert.Matches(@"^错误: 找不到文件http://127\.0\.0\.1:\d+/update/files\.txt。$", messages[0]);
        }

        [Fact]
        public void Download_CutShort_KeepsTheOldFileAndCountsAFailure()
        {
            server.Files["update/files.txt"] = Text("game.dat\r\n");
            server.Files["update/game.dat"] = new byte[100000];
            // The server is set to send this file short, so the size check fails and the existing
            // file must stay untouched.
            server.Truncated.Add("update/game.dat");
            File.WriteAllText("game.dat", "old");

            Assert.Equal(new[] { "更新完成：0个成功，1个失败" }, RunUpdater(out _));
            Assert.Equal("old", File.ReadAllText("game.dat"));
            Assert.Contains("文件大小不匹配: game.dat", Log("下载失败"));
        }
    }

    /// <summary>
    /// SafeCombine accepts a base URL with or without a trailing slash and turns backslashes in the
    /// relative path into URL slashes.
    /// </summary>
    public class ToolUtilTests
    {
        [Theory]
        [InlineData("http://127.0.0.1:88/update/", "data\\x.dat", "http://127.0.0.1:88/update/data/x.dat")]
        [InlineData("http://127.0.0.1:88/update", "files.txt", "http://127.0.0.1:88/update/files.txt")]
        public void SafeCombine_JoinsWithOneSlashInUrlForm(string baseUrl, string relativePath, string url)
        {
            Assert.Equal(url, ToolUtil.SafeCombine(baseUrl, relativePath));
        }
    }
}
