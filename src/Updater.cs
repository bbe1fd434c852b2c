/*
 * Runs the update as a borderless, rounded window that drives all work from one background thread.
 * On load it stops any running process named by _gameExeName and starts BackgroundWorker. The
 * worker reads the server address from the registry, fetches and filters the remote file list into
 * UpdateFILES, and checks every entry in parallel with Check_File. The indexes of files that need
 * an update go into _needUpdate, and those files are then downloaded one at a time with
 * HttpDownloadSync. Checking fills the progress bar from 0 to 50 and downloading from 50 to 100,
 * with every control change sent to the UI thread through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace PSOBBLauncher
{
    /// <summary>
    /// 更新程序
    /// </summary>
    public partial class 更新程序 : Form
    {
        /// <summary>
        /// 更新服务器
        /// </summary>
        public string newBaseUrl;
        /// <summary>
        /// 文件下载计数
        /// </summary>
        public int downloaded;
        /// <summary>
        /// Relative paths from the remote list that passed IsWithinGameFolder; each is used both as
        /// the local path under the current directory and as the suffix appended to newBaseUrl.
        /// </summary>
        public string[] UpdateFILES;
        /// <summary>
        /// Indexes into UpdateFILES, added from thread-pool callbacks under a lock, so their order
        /// follows check completion rather than list order.
        /// </summary>
        public List<int> _needUpdate = new List<int>();

        private Thread _downloadThread;
        /// <summary>
        /// Used both as the process name stopped on load and, with ".exe" added, as the program
        /// restarted under Application.StartupPath.
        /// </summary>
        private string _gameExeName = "PSOBBLauncher";
        /// <summary>
        /// Set only when the Load handler found the process running, so the program is relaunched
        /// only if it was stopped here.
        /// </summary>
        private bool _shouldRestartGame = false;

        public 更新程序()
        {
            // Controls must exist before Load fires, because the Load handler and the worker
            // thread touch them right away.
            InitializeComponent();
            ToolUtils.ToolUtil.Check_Reg();
        }

        /// <summary>
        /// 快捷设置窗口的Region属性为圆边矩形
        /// </summary>
        public void SetWindowRegion()
        {
            // Covers the whole form in its own coordinates; a diameter of 10 gives corners with a
            // 5-pixel radius.
            Rectangle rect = new Rectangle(0, 0, Width, Height);
            GraphicsPath FormPath = GetRoundedRectPath(rect, 10);
            Region = new Region(FormPath);
            // The path is only needed to build the Region, so it is disposed once the Region has
            // been made from it.
            FormPath.Dispose();
        }

        /// <summary>
        /// Builds the outline clockwise, one 90-degree corner arc at a time, moving a single
        /// diameter-sized square from corner to corner. AddArc links each arc to the one before
        /// with a straight edge. For a 726x196 form and diameter 10, the square sits at (0,0), then
        /// (716,0), then (716,186), then (0,186).
        /// </summary>
        private GraphicsPath GetRoundedRectPath(Rectangle rect, int diameter)
        {
            Rectangle arcRect = new Rectangle(rect.Location, new Size(diameter, diameter));
            GraphicsPath path = new GraphicsPath();

            path.AddArc(arcRect, 180, 90);
            // The moves depend on their order: changing Y at 181 keeps X on the right edge, and
            // resetting X at 183 keeps Y on the bottom edge.
            arcRect.X = rect.Right - diameter;
            path.AddArc(arcRect, 270, 90);
            arcRect.Y = rect.Bottom - diameter;
            path.AddArc(arcRect, 0, 90);
            arcRect.X = rect.Left;
            path.AddArc(arcRect, 90, 90);
            // Adds the final straight left edge from the bottom-left arc back to the start of the
            // first arc.
            path.CloseFigure();

            return path;
        }

        private void 更新程序_Resize(object sender, EventArgs e)
        {
            // Rebuilt on every resize so the rounded clip always matches the current Width and
            // Height.
            SetWindowRegion();
        }

        /// <summary>
        /// 同步下载方法
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="LocalFile"></param>
        /// <param name="idx"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public bool HttpDownloadSync(string URL, string LocalFile, int idx, int total)
        {
            // Runs on the worker thread and blocks until the file is written or has failed. The
            // body goes to a temporary file beside the target, whose length is checked against
            // Content-Length before it replaces the target. Every failure is logged and gives
            // false, so the caller only has to count it.
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
                // Asking for the identity encoding keeps the body uncompressed, so the byte count
                // written can be compared with Content-Length.
                request.Headers.Add("Accept-Encoding", "identity");
                request.AllowAutoRedirect = true;
                // A 30-second limit, in milliseconds.
                request.Timeout = 30000;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    long totalBytes = response.ContentLength;
                    long totalDownloadedByte = 0;

                    string directory = Path.GetDirectoryName(LocalFile);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        // Creating the folder here lets targets in subfolders be written even if
                        // the earlier folder pass did not create them.
                        Directory.CreateDirectory(directory);
                    }

                    // The file name loses its extension and gets ".psocn_patch", so "data/map.bin"
                    // is staged as "data/map.psocn_patch". When the directory is empty,
                    // Path.Combine leaves a bare name, which lands in the current directory.
                    string tempFilePath = Path.Combine(directory, Path.GetFileNameWithoutExtension(LocalFile) + ".psocn_patch");

                    // FileMode.Create truncates any staged file left from an earlier run, and
                    // FileShare.None keeps other handles out while it is being written.
                    using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (Stream stream = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[4096];
                        int bytesRead;

                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fileStream.Write(buffer, 0, bytesRead);
                            totalDownloadedByte += bytesRead;

                            if (更新程序进度条 != null && !更新程序进度条.IsDisposed)
                            {
                                double fileProgress = (double)totalDownloadedByte / totalBytes;
                                // File progress fills its own slot within the 50–100 half.
                                // Example: idx 1 of total 4, halfway through, gives 50 + (1.5 / 4
                                // × 50) = 68.75, which shows as 68.
                                double overallProgress = 50 + ((idx + fileProgress) / total * 50);


                                // Invoke blocks this thread once per 4096-byte chunk until the UI
                                // thread has applied the update.
                                this.Invoke(new Action(() =>
                                {
                                    更新程序进度条.Value = (int)overallProgress;
                                    float currentProgress = (float)totalDownloadedByte / totalBytes * 100;
                                    // Shows this file's percentage with two decimals and its
                                    // 1-based place in the batch.
                                    更新程序文字.Text = $"目标文件: {Path.GetFileName(LocalFile)}\n" + $"当前进度: {currentProgress:F2}% ({idx + 1}/{total})";
                                }));
                            }

                        }
                    }

                    // The length check runs after both streams are closed, so the staged file on
                    // disk is complete.
                    if (new FileInfo(tempFilePath).Length != totalBytes)
                    {
                        File.Delete(tempFilePath);
                        WriteLog.Log("下载失败", $"文件大小不匹配: {LocalFile}");
                        return false;
                    }

                    try
                    {
                        if (File.Exists(LocalFile))
                        {
                            // Setting the attributes to Normal clears read-only, which would
                            // otherwise stop the delete.
                            File.SetAttributes(LocalFile, FileAttributes.Normal);
                            File.Delete(LocalFile);
                            WriteLog.Log("文件操作", $"已删除旧文件: {LocalFile}");
                        }

                        // File.Move does not overwrite, which is why any existing target is
                        // deleted first.
                        File.Move(tempFilePath, LocalFile);
                        WriteLog.Log("下载成功", $"已替换文件: {LocalFile}");
                        return true;
                    }
                    catch (Exception moveEx)
                    {
                        try
                        {
                            // If the move fails, copying over the target with overwrite is tried
                            // next, and the staged file is removed only after that copy succeeds.
                            File.Copy(tempFilePath, LocalFile, true);
                            File.Delete(tempFilePath);
                            return true;
                        }
                        catch (Exception copyEx)
                        {
                            WriteLog.Log("替换失败", $"Move失败: {moveEx.Message} | Copy失败: {copyEx.Message}");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches request, timeout, stream and file errors alike.
                WriteLog.Log("下载异常", ex.Message);
                return false;
            }

        }

        /// <summary>
        /// 文件下载
        /// </summary>
        /// <param name="URL"></param>
        /// <param name="LocalFile"></param>
        /// <param name="prog"></param>
        /// <param name="label"></param>
        /// <param name="i"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public int HttpDownload(string URL, string LocalFile, ProgressBar prog, Label label, int i, int downloaded_count, int size)
        {
            // A variant that sets the given ProgressBar and Label directly and pumps messages with
            // Application.DoEvents, so it has to be called on the UI thread. It returns i on
            // success and -1 on any failure, with the reason written to the label.
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(URL);
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    long contentLength = httpWebResponse.ContentLength;
                    if (prog != null)
                    {
                        // The bar's range is set to the byte count, so its Value can be the
                        // running byte total.
                        prog.Maximum = (int)contentLength;
                    }

                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        // 创建文件夹（如果不存在）
                        string directory = Path.GetDirectoryName(LocalFile);
                        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        // 创建临时文件路径
                        string newFile = Path.Combine(directory, Path.GetFileNameWithoutExtension(LocalFile) + ".psocn_patch");
                        using (Stream fileStream = new FileStream(newFile, FileMode.Create))
                        {
                            long totalDownloadedByte = 0;
                            byte[] buffer = new byte[2048];
                            int bytesRead = stream.Read(buffer, 0, buffer.Length);

                            while (bytesRead > 0)
                            {
                                totalDownloadedByte += bytesRead;
                                fileStream.Write(buffer, 0, bytesRead);
                                if (prog != null)
                                {
                                    prog.Value = (int)totalDownloadedByte;

                                }
                                float currentProgress = (float)totalDownloadedByte / contentLength * 100;
                                label.Text = $"目标文件: {LocalFile}\n" + $"当前进度: {currentProgress:F2}% ({downloaded_count}/{size})";
                                // Lets the window repaint and handle input between chunks while
                                // the read loop holds the UI thread.
                                Application.DoEvents();
                                bytesRead = stream.Read(buffer, 0, buffer.Length);
                            }
                        }

                        // 校验文件完整性
                        if (new FileInfo(newFile).Length == contentLength)
                        {
                            // 删除旧文件并替换
                            if (File.Exists(LocalFile))
                            {
                                // A null backup name means File.Replace keeps no copy of the
                                // replaced file.
                                File.Replace(newFile, LocalFile, null);
                            }
                            else
                            {
                                File.Move(newFile, LocalFile);
                            }

                            // 更新文件列表
                            string entry = LocalFile + " 大小: " + ToolUtils.ToolUtil.GetFileSize(contentLength);
                            // Removal only matches if this text is the same as the entry
                            // AddToUpdateList added for the file.
                            if (更新文件列表 != null && 更新文件列表.Items != null)
                            {
                                更新文件列表.Items.Remove(entry);

                            }
                        }
                        else
                        {
                            File.Delete(newFile);
                            label.Text = "下载失败，文件未完整下载";
                            return -1;
                        }
                    }
                }
                // Reached only after the staged file has taken the target's place.
                return i;
            }
            catch (Exception ex)
            {
                label.Text = $"下载失败: {ex.Message}";
                return -1;
            }
        }

        /// <summary>
        /// 检查文件
        /// </summary>
        /// <param name="oldfile_info"></param>
        /// <param name="newfile_info"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        int Check_File(string oldfile_info, string newfile_info, int i)
        {
            // Decides whether one local file needs the remote copy. It returns i when it does,
            // after adding a line to the file list, and -1 when it doesn't, when an input is
            // empty, or when an exception occurs. It runs on thread-pool threads, so list changes
            // go through AddToUpdateList.
            if (string.IsNullOrEmpty(oldfile_info) || string.IsNullOrEmpty(newfile_info))
            {
                return -1;
            }
            try
            {
                // A path that names an existing directory is not queued for download.
                if (Directory.Exists(oldfile_info))
                {
                    if (!Directory.Exists(oldfile_info))
                    {
                        Directory.CreateDirectory(oldfile_info);
                        return i;
                    }
                    return -1;
                }
                // A missing local file is queued without any comparison.
                if (!File.Exists(oldfile_info))
                {
                    AddToUpdateList(oldfile_info, ToolUtils.ToolUtil.GetFileSizeFromWeb(newfile_info));
                    return i;
                }
                DateTime oldfile_time = new FileInfo(oldfile_info).LastWriteTime;
                // Only when this returns true are the time and hash checks made; a false result
                // queues the file straight away.
                if (ToolUtils.ToolUtil.CompareFileSizeAndTime(oldfile_info, newfile_info, out DateTime newfile_time))
                {
                    // A local file written after the remote timestamp is kept as it is, without
                    // hashing.
                    if (oldfile_time <= newfile_time)
                    {
                        // The SHA-256 comparison decides the final case: identical content is left
                        // alone.
                        if (!ToolUtils.ToolUtil.CompareFilesBySha256(oldfile_info, newfile_info))
                        {
                            AddToUpdateList(oldfile_info, ToolUtils.ToolUtil.GetFileSizeFromWeb(newfile_info));
                            return i;
                        }
                    }
                }
                else
                {
                    AddToUpdateList(oldfile_info, ToolUtils.ToolUtil.GetFileSizeFromWeb(newfile_info));
                    return i;
                }

            }
            catch (Exception e)
            {
                // Any exception leaves the file unqueued, and it is logged along with the remote
                // path.
                WriteLog.Log("更新错误", "数据比对错误 " + e.Message + " " + newfile_info);
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// Resolves the entry against the current directory and keeps it only if the full path
        /// stays under that directory. Example: "..\x.dll" resolves to the parent folder and gives
        /// false. An absolute path is checked the same way, because Path.Combine returns it
        /// unchanged. An empty entry gives true, and paths that cannot be resolved give false.
        /// </summary>
        private static bool IsWithinGameFolder(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                return true;
            }
            try
            {
                // The trailing separator stops a sibling folder such as "GameX" from matching the
                // base "Game". The case-insensitive compare follows Windows path rules.
                string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void AddToUpdateList(string oldfile_info, string newfile_byte)
        {
            // Called from pool threads, so Invoke runs the add on the UI thread and blocks until
            // it is done.
            this.Invoke(new Action(() =>
            {
                更新文件列表.Items.Add(oldfile_info + " 大小: " + newfile_byte);
            }));
        }

        private void UpdateProgress(double progress)
        {
            // Values outside 0–100 reset the bar to 0 rather than setting an out-of-range Value,
            // and values inside the range are truncated.
            if (progress < 0 || progress > 100)
            {
                更新程序进度条.Value = 0;
            }
            else
            {
                更新程序进度条.Value = (int)progress;
            }
        }

        private void 更新程序_Load(object sender, EventArgs e)
        {
            // The completion picture stays hidden until the worker finishes.
            更新完成图片.Visible = false;
            更新程序文字.Visible = true;
            更新程序进度条.Visible = true;
            更新文件列表.Visible = true;

            // 在加载时检查游戏进程
            Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_gameExeName));
            if (processes.Length > 0)
            {
                _shouldRestartGame = true;
                WriteLog.Log("进程管理", $"检测到 {_gameExeName} 正在运行，准备关闭...");

                foreach (Process p in processes)
                {
                    try
                    {
                        p.Kill();
                        // Waits up to 2 seconds for each process to exit, so its files are more
                        // likely to be released before the downloads start.
                        p.WaitForExit(2000);  // 等待最多2秒
                    }
                    catch (Exception ex)
                    {
                        WriteLog.Log("强制关闭失败", ex.Message);
                    }
                }
            }

            // 启动后台线程
            _downloadThread = new Thread(BackgroundWorker);
            // As a background thread it does not keep the program alive once the window closes.
            _downloadThread.IsBackground = true;
            _downloadThread.Start();
        }

        /// <summary>
        /// Runs the whole update off the UI thread in a fixed order: resolve the server, load and
        /// filter the list, create folders, check files in parallel, check for running programs,
        /// download, then report. Each early exit shows a message, closes the form on the UI thread
        /// and returns.
        /// </summary>
        private void BackgroundWorker()
        {
            try
            {
                // 获取更新服务器地址
                string baseUrl = ToolUtils.ToolUtil.GetRegistryValue(ToolUtils.ToolUtil.PSOBBRegpath, ToolUtils.ToolUtil.UpdateADDRESS_Regkey);
                // Trim catches an address made only of whitespace.
                if (string.IsNullOrEmpty(baseUrl) || baseUrl.Trim().Length == 0)
                {
                    this.Invoke(new Action(() =>
                    {
                        WriteLog.Log("未找到更新地址配置", "更新地址配置为空或未找到");
                        MessageBox.Show("未找到更新地址配置。");
                        Close();
                    }));
                    return;
                }

                // 解析域名
                string domain = ToolUtils.ToolUtil.ExtractDomain(baseUrl);
                // newBaseUrl is assigned only inside this branch, so every later URL depends on a
                // domain being extracted.
                if (!string.IsNullOrEmpty(domain))
                {
                    string resolvedIp = ToolUtils.ToolUtil.ResolveDomainToIP(domain);
                    // An empty resolution result falls back to a fixed server URL; otherwise the
                    // host in the configured address is swapped for the resolved IP.
                    newBaseUrl = string.IsNullOrEmpty(resolvedIp)
                        ? "http://203.0.113.10:88/update/"
                        : ToolUtils.ToolUtil.ReplaceDomainWithIP(baseUrl, resolvedIp);
                }

                // 获取远程文件列表
                string listPath = ToolUtils.ToolUtil.SafeCombine(newBaseUrl, "files.txt");
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(listPath);
                    // The HEAD request only confirms the list exists; its contents are then read
                    // by ConvertTxtToDataSet from the same URL.
                    request.Method = "HEAD";
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            string[] updates = ToolUtils.ToolUtil.ConvertTxtToDataSet(listPath);
                            if (updates == null || updates.Length == 0)
                            {
                                this.Invoke(new Action(() =>
                                {
                                    WriteLog.Log("未获取到更新文件列表", "文件列表为空或获取失败");
                                    MessageBox.Show("未获取到更新文件列表。");
                                    Close();
                                }));
                                return;
                            }
                            List<string> entries = new List<string>();
                            foreach (string entry in updates)
                            {
                                // Entries that would resolve outside the current directory are
                                // logged and dropped.
                                if (IsWithinGameFolder(entry))
                                {
                                    entries.Add(entry);
                                }
                                else
                                {
                                    WriteLog.Log("更新错误", "文件路径无效 " + entry);
                                }
                            }
                            UpdateFILES = entries.ToArray();
                        }
                    }
                }
                catch (WebException we)
                {
                    HttpWebResponse errorResponse = we.Response as HttpWebResponse;
                    // Only a 404 is reported here; other web errors fall through to the empty-list
                    // check below.
                    if (errorResponse?.StatusCode == HttpStatusCode.NotFound)
                    {
                        this.Invoke(new Action(() =>
                        {
                            MessageBox.Show($"错误: 找不到文件{listPath}。", "404 错误");
                            Close();
                        }));
                        return;
                    }
                }

                if (UpdateFILES == null || UpdateFILES.Length == 0)
                {
                    this.Invoke(new Action(() =>
                    {
                        MessageBox.Show("更新文件列表为空或未正确加载。");
                        Close();
                    }));
                    return;
                }

                // 创建所有需要的子目录
                foreach (string file in UpdateFILES)
                {
                    // Folders are created up front, relative to the current directory, so the
                    // later steps find the folder structure in place.
                    if (!string.IsNullOrEmpty(file))
                    {
                        string dir = Path.GetDirectoryName(file);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    }
                }

                _needUpdate.Clear();
                int total = UpdateFILES.Length;
                object lockObj = new object();
                int finishedCount = 0;

                for (int idx = 0; idx < total; idx++)
                {
                    // Copies the loop variable so each callback keeps its own index.
                    int index = idx;
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            string remotePath = ToolUtils.ToolUtil.SafeCombine(newBaseUrl, UpdateFILES[index]);
                            var resultIdx = Check_File(UpdateFILES[index], remotePath, index);
                            if (resultIdx != -1)
                            {
                                lock (lockObj) { _needUpdate.Add(index); }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog.Log("校验异常", $"文件 {UpdateFILES[index]} 校验失败: " + ex.Message);
                        }
                        finally
                        {
                            // Counting in finally means every file counts, even one that threw, so
                            // the wait loop below can end. With total 25, the bar updates at 10,
                            // 20 and 25, showing 20, 40 and 50.
                            int current = Interlocked.Increment(ref finishedCount);
                            if (current % 10 == 0 || current == total)
                            {
                                this.Invoke(new Action(() => UpdateProgress((double)current / total * 50)));
                            }
                        }
                    });
                }

                // Polls every 50 ms until all checks have reported; Interlocked writes the counter
                // that this loop reads.
                while (finishedCount < total)
                {
                    Thread.Sleep(50);
                }

                bool hasConflict = false;
                // Invoke blocks until the UI-thread loop ends, so hasConflict is final when it is
                // read below. A queued file whose name without extension matches a running process
                // stops the update.
                this.Invoke(new Action(() =>
                {
                    foreach (int idx in _needUpdate)
                    {
                        string fileName = Path.GetFileNameWithoutExtension(UpdateFILES[idx]);
                        if (!string.IsNullOrEmpty(fileName) && Process.GetProcessesByName(fileName).Length > 0)
                        {
                            WriteLog.Log("进程占用", $"程序 {fileName} 正在运行，无法更新");
                            MessageBox.Show("程序 " + fileName + " 正在运行，无法更新，请关闭后重试。");
                            Close();
                            hasConflict = true;
                        }
                    }
                }));

                if (hasConflict)
                {
                    return;
                }


                this.Invoke(new Action(() =>
                {
                    更新程序文字.Visible = true;
                    更新程序进度条.Visible = true;
                    更新文件列表.Visible = true;
                    更新完成图片.Visible = false;
                }));

                downloaded = 0;
                int size = _needUpdate.Count;
                int failedCount = 0;

                // Downloads one after another, so the count of files done so far is also the
                // progress slot passed to HttpDownloadSync.
                foreach (int idx in _needUpdate)
                {
                    string remoteFile = ToolUtils.ToolUtil.SafeCombine(newBaseUrl, UpdateFILES[idx]);
                    string localFile = UpdateFILES[idx];

                    // 同步下载（阻塞调用）
                    if (!HttpDownloadSync(remoteFile, localFile, downloaded, size))
                    {
                        // A failed file is counted and logged, but the loop carries on with the
                        // rest.
                        failedCount++;
                        WriteLog.Log("下载失败", $"下载文件 {UpdateFILES[idx]} 时发生异常");
                    }

                    Interlocked.Increment(ref downloaded);
                }

                // 更新完成
                this.Invoke(new Action(() =>
                {
                    UpdateProgress(100); // 显示完整进度条
                    更新程序文字.Visible = false;
                    更新程序进度条.Visible = false;
                    更新文件列表.Visible = false;
                    更新完成图片.Visible = true; // 显示完成图片

                    // The summary shows a success and failure split only when at least one
                    // download failed.
                    string resultMsg = failedCount == 0
                        ? $"更新完成：{size}个文件"
                        : $"更新完成：{size - failedCount}个成功，{failedCount}个失败";

                    MessageBox.Show(resultMsg, "更新结果", MessageBoxButtons.OK, failedCount == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

                    // Relaunches only when a running instance was stopped on load and the
                    // executable is present.
                    if (_shouldRestartGame)
                    {
                        try
                        {
                            string exePath = Path.Combine(Application.StartupPath, _gameExeName + ".exe");
                            if (File.Exists(exePath))
                            {
                                Process.Start(exePath);
                                WriteLog.Log("自动启动", "主程序启动成功");
                            }
                            else
                            {
                                WriteLog.Log("自动启动", "未找到主程序文件，跳过启动");
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog.Log("启动异常", ex.Message);
                        }
                    }

                    // Runs on the UI thread, so the window stays frozen for 800 ms before closing.
                    Thread.Sleep(800);
                    Close();
                }));
            }
            catch (Exception ex)
            {
                // Any exception not handled above is logged with its stack trace, shown, and
                // followed by closing the form.
                this.Invoke(new Action(() =>
                {
                    WriteLog.Log("[#4]未知错误", "未处理异常：" + ex.Message + "\n" + ex.StackTrace);
                    MessageBox.Show("未处理异常：" + ex.Message, "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Close();
                }));
            }
        }

        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="folderPath"></param>
        public void 创建文件夹(string folderPath)
        {
            // Creates the folder only if it is missing; a failure shows the message and exits the
            // whole application.
            if (!Directory.Exists(folderPath))
            {
                try
                {
                    Directory.CreateDirectory(folderPath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("创建文件夹失败：" + ex.Message);
                    Application.Exit();
                }
            }
        }
    }
}
