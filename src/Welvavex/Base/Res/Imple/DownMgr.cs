/*
 * Runs a three-stage pipeline over a list of queued files: download, MD5 verification, then
 * extraction of .7z and .zip archives. AddDownloadURL fills the list, and Start chains the stages
 * through callbacks, reporting the first failing stage, or "unzip" with the extraction result, to
 * the completion handler. Downloads resume by passing the size already on disk to each IDownloader
 * and appending the received bytes. A ".flag" file beside a finished download lets later runs skip
 * it. A one-second timer reports throughput through the speed handler, while the downing handler
 * receives per-stage progress counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Welvavex.Base.Util;
using UnityEngine;
using Logger = Welvavex.Base.Util.Logger;

namespace Welvavex.Base.Res.Imple
{
    public class DownMgr
    {
        /// <summary>
        /// One queued file: its source, destination, and hash-check state.
        /// </summary>
        class DownLoadData
        {
            public string uri;  // uri映射外网资源请求路径
            public string resFilePath; // 资源在内网的存储路径
            public string md5Hash; // Md5值
            public bool isFinish;
            public bool isNeedMD5Hash = true;

            /// <summary>
            /// Path of the expected-hash file, which is the destination with its last extension
            /// replaced by .md5, e.g. dir/pack.zip → dir/pack.md5. A name that already ends in .md5
            /// after stripping (dir/a.md5.txt → dir/a.md5) is not doubled. The result is empty when
            /// the path has no directory or file-name part.
            /// </summary>
            public string resMd5Path
            {
                get
                {
                    string path = Path.GetDirectoryName(resFilePath);
                    string filename = Path.GetFileNameWithoutExtension(resFilePath);

                    if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(filename))
                        return string.Empty;
                    return path + "/" + filename + (filename.EndsWith(".md5") ? string.Empty : ".md5");
                }
            }

            /// <summary>
            /// Marker whose existence means the download completed.
            /// </summary>
            public string resFlagPath
            {
                get
                {
                    return resFilePath + ".flag";
                }
            }
        }

        private Void_Bool downAllDoneCB;
        private Void_Bool unzipAllDoneCB;
        private Void_StringBool completedHandler;
        private Void_String_Int downingHandler;
        private Void_Int speedHandler;

        /// <summary>
        /// Counts finished files, including flagged ones skipped without downloading.
        /// </summary>
        private int downFinCount = 0;
        /// <summary>
        /// Written from download callbacks and read-and-reset from the timer thread, hence the
        /// Interlocked calls.
        /// </summary>
        private int bytesPerSec = 0;

        private List<IDownloader> downer = new List<IDownloader>();
        private Timer downSpeedTimer;
        private List<DownLoadData> mDownLoadDataList = new List<DownLoadData>();
        /// <summary>
        /// Combined download result; it starts true and, once lowered, is never raised again within
        /// a run.
        /// </summary>
        private bool isDownAllSucc = true;
        public DownMgr()
        {

        }

        /// <summary>
        /// Only queues the entry; nothing is fetched until Start. A destination ending in a
        /// separator gets the uri's file name appended during the download stage.
        /// </summary>
        public void AddDownloadURL(string uri, string destpath, bool isNeedMD5Hash = false, bool isFinish = false)
        {
            DownLoadData data = new DownLoadData();
            data.uri = uri;
            data.resFilePath = destpath;
            data.isFinish = isFinish;
            data.isNeedMD5Hash = isNeedMD5Hash;
            mDownLoadDataList.Add(data);
        }

        /// <summary>
        /// Clears the queue, handlers, counters and downloaders, and disposes the speed timer.
        /// </summary>
        public void Shutdown()
        {
            mDownLoadDataList.Clear();

            downAllDoneCB = null;
            unzipAllDoneCB = null;
            completedHandler = null;
            downingHandler = null;
            speedHandler = null;

            downFinCount = 0;
            foreach (IDownloader d in downer)
                d.Destroy();
            downer.Clear();
            mDownLoadDataList.Clear();
            bytesPerSec = 0;

            isDownAllSucc = true;
            if (downSpeedTimer != null) downSpeedTimer.Dispose();
            downSpeedTimer = null;
        }

        public void SetDowningHandler(Void_String_Int handler)
        {
            downingHandler = handler;
        }

        public void SetSpeedHandler(Void_Int handler)
        {
            speedHandler = handler;
        }

        /// <summary>
        /// Each stage starts only if the previous one succeeded, and finCB receives "down", "md5"
        /// or "unzip" with the result. Example: all downloads succeed but one hash mismatches,
        /// giving finCB("md5", false) with no extraction attempted.
        /// </summary>
        public void Start(Void_StringBool finCB)
        {
            completedHandler = finCB;

            StartDownload((bool succ_down) =>
            {
                if (!succ_down)
                {
                    OnAllComplete("down", succ_down);
                }
                else
                {
                    StartMd5Check((bool succ_md5) =>
                    {
                        if (!succ_md5)
                        {
                            OnAllComplete("md5", succ_md5);
                        }
                        else
                        {
                            StartUnzip((bool succ_unzip) =>
                            {
                                OnAllComplete("unzip", succ_unzip);
                            });
                        }
                    });
                }
            });
        }

        private void OnAllComplete(string step, bool succ)
        {
            if (completedHandler != null)
            {
                completedHandler(step, succ);
            }
        }

        private void StartDownload(Void_Bool finCB)
        {
            downAllDoneCB = finCB;

            // Reports bytes received every 1000 ms, then resets the count; started before the
            // loop, since flagged files can end the stage inside it.
            downSpeedTimer = new Timer(SpeedTimer, null, 0, 1000);

            IDownloader dler = null;
            DownLoadData data = null;
            for (int i = 0, imax = mDownLoadDataList.Count; i < imax; i++)
            {
                data = mDownLoadDataList[i];

                string filePath = data.resFilePath;
                // A destination ending in a separator takes its file name from the uri.
                if (Path.GetFileName(filePath) == string.Empty)
                {
                    filePath = data.resFilePath = data.resFilePath + Path.GetFileName(data.uri);
                }


                // A .flag from an earlier run means the file is complete, so it is counted as
                // finished without a downloader. If every file is flagged, the stage completes
                // inside this loop.
                if (File.Exists(filePath + ".flag"))
                {
                    DownOneFinCB(true, data);
                    continue;
                }

                // Bytes already on disk are passed to Start so the downloader can resume, and
                // DownBytesCB appends after them.
                int existSize = 0;
                if (File.Exists(filePath))
                {
                    FileInfo fileinfo = new FileInfo(filePath);
                    existSize = (int)fileinfo.Length;
                }

                // Kept in downer so that OnDownAllDone and Shutdown can destroy the downloaders.
                downer.Add(dler = IDownloaderFact.Create());
                dler.url = data.uri;
                dler.finCB = DownOneFinCB;
                dler.downBytesCB = DownBytesCB;
                dler.userData = data;
                dler.Start(existSize);

            }
        }

        /// <summary>
        /// Opens the destination in append mode for each chunk, so bytes land after any resumed
        /// part, and only the first len bytes of the buffer are written. The byte count is then
        /// added to the per-second total atomically.
        /// </summary>
        private void DownBytesCB(byte[] bytes, int len, object userData)
        {
            DownLoadData data = (DownLoadData)userData;
            using (FileStream fs = new FileStream(data.resFilePath, FileMode.Append, FileAccess.Write))
            {
                fs.Write(bytes, 0, len);
            }

            Interlocked.Add(ref bytesPerSec, len);
        }

        /// <summary>
        /// Called once per file, either by a downloader or directly for flagged files, and a
        /// success writes the .flag so the next run skips the file. Example: with 3 files where the
        /// second fails, isDownAllSucc drops to false there, and the third completion calls
        /// OnDownAllDone(false).
        /// </summary>
        private void DownOneFinCB(bool succ, object userData)
        {
            DownLoadData data = (DownLoadData)userData;

            // down succ and write flag
            if (succ)
            {
                File.WriteAllText(data.resFilePath + ".flag", string.Empty);
            }

            //防止失败后被成功值覆盖
            if (isDownAllSucc)
            {
                isDownAllSucc = succ;
            }

            downFinCount++;
            Logger.LogMsg("DownOneFinCB " + Path.GetFileName(data.uri) + " succ=" + succ + downFinCount + "/" + mDownLoadDataList.Count);
            // Progress is reported as the number of files finished so far, under the step name
            // "down".
            downingHandler("down", downFinCount);

            if (downFinCount >= mDownLoadDataList.Count)
            {
                OnDownAllDone(isDownAllSucc);
            }
        }

        /// <summary>
        /// Runs on a timer thread every second. Exchange reads and zeroes the counter in one step,
        /// so bytes added between the read and the reset are not lost.
        /// </summary>
        private void SpeedTimer(object state)
        {
            // A callback already under way when Shutdown drops the handler reports nothing.
            Void_Int handler = speedHandler;
            if (handler != null)
                handler(Interlocked.Exchange(ref bytesPerSec, 0));
        }

        /// <summary>
        /// Destroys the downloaders and disposes the timer before handing the result to the next
        /// stage.
        /// </summary>
        private void OnDownAllDone(bool succ)
        {
            Logger.LogMsg("OnDownAllDone  succ=" + succ);
            if (downer != null)
            {
                for (int i = 0, imax = downer.Count; i < imax; i++)
                {
                    if (downer[i] != null) downer[i].Destroy();
                }
                downer.Clear();
            }

            if (downSpeedTimer != null)
                downSpeedTimer.Dispose();

            if (downAllDoneCB != null)
            {
                downAllDoneCB(succ);
            }
        }

        /// <summary>
        /// Runs synchronously over every queued file except the .md5 files themselves, which hold
        /// the expected hashes. A mismatch deletes the file and its flag so a later run downloads
        /// it again, and checking continues so every bad file is removed before the single result
        /// is passed on.
        /// </summary>
        private void StartMd5Check(Void_Bool finCB)
        {
            Logger.LogMsg("StartMd5Check ");
            bool succ = true;

            DownLoadData data = null;
            for (int i = 0, imax = mDownLoadDataList.Count; i < imax; i++)
            {
                data = mDownLoadDataList[i];

                if (data.resFilePath.EndsWith(".md5")) continue;
                if (!CheckMd5OneFile(data))
                {
                    Logger.LogWarning("error! md5 failed! delete file=" + Path.GetFileName(data.resFilePath));
                    succ = false;
                    File.Delete(data.resFilePath);
                    File.Delete(data.resFlagPath);
                }
            }
            if (finCB != null) finCB(succ);
        }

        /// <summary>
        /// Computes the hash as 32 lowercase hex digits, with BitConverter's dashes removed, only
        /// when isNeedMD5Hash is set; otherwise it compares whatever md5Hash holds. The expected
        /// text is trimmed of CR, LF and spaces and lowercased, so an uppercase hash followed by a
        /// newline still matches. Any exception, such as a missing .md5 file, yields false.
        /// </summary>
        private bool CheckMd5OneFile(DownLoadData data)
        {
            try
            {

                MD5 md5 = MD5.Create();
                byte[] fileBytes = File.ReadAllBytes(data.resFilePath);
                if (data.isNeedMD5Hash)
                {
                    byte[] hash = md5.ComputeHash(fileBytes);
                    data.md5Hash = BitConverter.ToString(hash);
                    data.md5Hash = data.md5Hash.Replace("-", string.Empty);
                    data.md5Hash = data.md5Hash.ToLower();
                }

                string md5File = File.ReadAllText(data.resMd5Path);
                md5File = md5File.Trim(new char[] { '\r', ' ', '\n' }).ToLower();

                return data.md5Hash.Equals(md5File);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("error! check md5 failed! file=" + data.resFilePath + "\nMessage: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Extracts only .7z and .zip entries, each into the folder holding the archive, and
        /// reports a running count under "decompress". Every archive is attempted even after a
        /// failure. The result is true only if all of them succeed, and also true when there are
        /// none.
        /// </summary>
        private void StartUnzip(Void_Bool finCB)
        {
            Logger.LogMsg("StartUnzip ");
            unzipAllDoneCB = finCB;

            DownLoadData data = null;
            var curDone = 0;
            var isAllDone = true;
            for (int i = 0, imax = mDownLoadDataList.Count; i < imax; i++)
            {
                data = mDownLoadDataList[i];
                if (!IsCompressFile(data.resFilePath))
                {
                    continue;
                }
                var isSucc = UnzipOneFile(data);
                if (isAllDone) isAllDone = isSucc;
                curDone++;
                downingHandler("decompress", curDone);
            }


            if (unzipAllDoneCB != null)
            {
                unzipAllDoneCB(isAllDone);
            }
        }

        private bool UnzipOneFile(DownLoadData data)
        {
            return CompressFact.Inst().Decompress(data.resFilePath, Path.GetDirectoryName(data.resFilePath));
        }

        /// <summary>
        /// The extension test is case-insensitive, so PACK.ZIP counts; anything else, including no
        /// extension, gives false.
        /// </summary>
        private bool IsCompressFile(string path)
        {
            bool isCompress = false;
            string extName = Path.GetExtension(path).ToLower();
            switch (extName)
            {
                case ".7z":
                case ".zip":
                    isCompress = true;
                    break;
            }

            return isCompress;
        }
    }
}
