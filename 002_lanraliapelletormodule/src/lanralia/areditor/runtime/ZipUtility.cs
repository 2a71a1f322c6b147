/*
 * Wraps SharpZipLib to pack files and folders into one zip, and to unpack a zip from a file, byte
 * array or stream into a folder. Zip sends each folder through the recursive ZipDirectory and each
 * file through ZipFile into one ZipOutputStream, and deletes the output if it does not finish.
 * Unpacking goes through UnzipStream, which uses TryGetEntryPath to check that each entry lands
 * under the output folder. Optional callbacks decide per entry whether to include it, hear after
 * it is written, and get the overall result at the end.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace lanralia.areditor.runtime
{
    /// <summary>
    /// 压缩回调
    /// </summary>
    public abstract class ZipCallbackBase
    {
        /// <summary>
        /// Returning false skips the entry. For a folder entry it also skips everything inside it.
        /// The base includes every entry.
        /// </summary>
        public virtual bool OnPreZip(ZipEntry entry)
        {
            return true;
        }

        /// <summary>
        /// Called once an entry has been written. For a folder, it is called after all its files
        /// and subfolders.
        /// </summary>
        public virtual void OnPostZip(ZipEntry entry)
        {
        }

        /// <summary>
        /// Called with the overall result when Zip returns. It is not called if an exception
        /// escapes Zip.
        /// </summary>
        public virtual void OnFinished(bool result)
        {
        }
    }

    /// <summary>
    /// 压缩回调样例
    /// </summary>
    public class ZipCallback : ZipCallbackBase
    {
        public override bool OnPreZip(ZipEntry entry)
        {
            string entryKind = entry.IsFile ? "file" : "folder";

            UnityEngine.Debug.Log("PreZip " + entryKind + ":" + entry.Name);

            return base.OnPreZip(entry);
        }

        public override void OnPostZip(ZipEntry entry)
        {
            UnityEngine.Debug.Log("PostZip Name:" + entry.Name);
        }

        public override void OnFinished(bool result)
        {
            string finish = result ? "succeed" : "failure";

            UnityEngine.Debug.Log("UnZipFinished Result:" + finish);
        }
    }

    /// <summary>
    /// 解压回调
    /// </summary>
    public abstract class UnzipCallbackBase
    {
        /// <summary>
        /// Returning false skips only that entry. Files under a skipped folder entry are still
        /// extracted, and their folders are created on demand.
        /// </summary>
        public virtual bool OnPreUnzip(ZipEntry entry)
        {
            return true;
        }

        /// <summary>
        /// Called only for file entries, after the file's bytes are written and while the file is
        /// still open.
        /// </summary>
        public virtual void OnPostUnzip(ZipEntry entry)
        {
            
        }

        /// <summary>
        /// Receives false on any failure that stops extraction, including a thrown one caught by
        /// UnzipFile or UnzipBytes. It receives true only after every entry was handled.
        /// </summary>
        public virtual void OnFinished(bool result)
        {
            
        }
    }

    /// <summary>
    /// 解压回调样例
    /// </summary>
    public class UnzipCallback : UnzipCallbackBase
    {
        public override bool OnPreUnzip(ZipEntry entry)
        {
            string entryKind = entry.IsFile ? "file" : "folder";

            UnityEngine.Debug.Log("PreUnzip " + entryKind + ":" + entry.Name);

            return base.OnPreUnzip(entry);
        }

        public override void OnPostUnzip(ZipEntry entry)
        {
            UnityEngine.Debug.Log("PostUnzip Name" + entry.Name);

            base.OnPostUnzip(entry);
        }

        public override void OnFinished(bool result)
        {
            string finish = result ? "succeed" : "failure";

            UnityEngine.Debug.Log("UnZipFinished Result:" + finish);

            base.OnFinished(result);
        }
    }

    /// <summary>
    /// zip操作
    /// </summary>
    public static class ZipWrapper
    {
        /// <summary>
        /// 压缩功能
        /// </summary>
        /// <param name="filePaths"> 待压缩的目录和文件地址(绝对路径) </param>
        /// <param name="zipFilePath"> 压缩后导出的zip文件地址(绝对路径) </param>
        /// <param name="pwd"> 压缩密码 </param>
        /// <param name="zipCallback"> 压缩回调 </param>
        /// <returns> 压缩结果 </returns>
        public static bool Zip(string[] filePaths, string zipFilePath, string pwd = null, ZipCallbackBase zipCallback = null)
        {
            // Null or empty input fails before the output file is created.
            if (filePaths == null || filePaths.Length == 0 || string.IsNullOrEmpty(zipFilePath))
            {
                if (zipCallback != null) { zipCallback.OnFinished(false); }

                return false;
            }

            ZipOutputStream zipOutputStream = new ZipOutputStream(File.Create(zipFilePath));

            try
            {
                // Deflate level 6 of 0–9, a middle setting between speed and size.
                zipOutputStream.SetLevel(6);

                if (!string.IsNullOrEmpty(pwd)) { zipOutputStream.Password = pwd; }

                for (int i = 0; i < filePaths.Length; i++)
                {
                    string path = filePaths[i];

                    bool compressResult = false;

                    // Each path lands at the archive root: a folder as name/ with its contents
                    // under it, a file as /name. A path that is neither a folder nor a file leaves
                    // compressResult false and fails the whole zip.
                    if (Directory.Exists(path))
                    {
                        compressResult = ZipDirectory(path, string.Empty, zipOutputStream, zipCallback);
                    }
                    else if (File.Exists(path))
                    {
                        compressResult = ZipFile(path, string.Empty, zipOutputStream, zipCallback);
                    }

                    if (!compressResult)
                    {
                        if (zipCallback != null) { zipCallback.OnFinished(false); }

                        return false;
                    }
                }

                // Finish writes the archive's central directory. Afterwards IsFinished is true,
                // which keeps the finally block from deleting the result.
                zipOutputStream.Finish();
                zipOutputStream.Close();
            }
            finally
            {
                // A failed or broken-off archive is closed and removed rather than left open and
                // half written.
                if (!zipOutputStream.IsFinished)
                {
                    zipOutputStream.Dispose();
                    File.Delete(zipFilePath);
                }
            }

            if (zipCallback != null) { zipCallback.OnFinished(true); }

            return true;
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="filePath"> 解压的文件地址(绝对路径) </param>
        /// <param name="outputPath"> 解压导出的目录地址(绝对路径) </param>
        /// <param name="password"> 解压密码 </param>
        /// <param name="callback"> 解压回调 </param>
        /// <returns> 解压结果 </returns>
        public static bool UnzipFile(string filePath, string outputPath, string password = null, UnzipCallbackBase callback = null)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(outputPath))
            {
                if (callback != null) { callback.OnFinished(false); }

                return false;
            }

            try
            {
                // Errors thrown while opening or reading the archive are logged and reported here.
                // Failures that UnzipStream returns have already called OnFinished themselves.
                return UnzipStream(File.OpenRead(filePath), outputPath, password, callback);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("Unzip " + filePath + " Error \n" + ex.ToString());

                if (callback != null) { callback.OnFinished(false); }

                return false;
            }
        }
        
        public static bool UnzipBytes(byte[] bytes, string outputPath, string password = null, UnzipCallbackBase callback = null)
        {
            if (bytes == null || string.IsNullOrEmpty(outputPath))
            {
                if (callback != null) { callback.OnFinished(false); }

                return false;
            }

            bool result = false;
            try
            {
                // The byte array is wrapped in a MemoryStream, so the whole archive is held in
                // memory.
                result = UnzipStream(new System.IO.MemoryStream(bytes), outputPath, password, callback);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("Unzip Error \n" + ex.ToString());

                // UnzipStream reports the failures it returns through the callback itself; only a
                // thrown one (a corrupt archive, a wrong password) is reported here.
                if(!result && callback != null) callback.OnFinished(false);
            }

            return result;
        }

        /// <summary>
        /// 解压 流 到 目录
        /// </summary>
        /// <param name="inputStream"> 解压的流 </param>
        /// <param name="outputPath"> 解压导出的目录地址(绝对路径) </param>
        /// <param name="password"> 解压密码 </param>
        /// <param name="callback"> 解压回调 </param>
        /// <returns> 解压结果 </returns>
        public static bool UnzipStream(Stream inputStream, string outputPath, string password = null, UnzipCallbackBase callback = null)
        {
            if (inputStream == null || string.IsNullOrEmpty(outputPath))
            {
                if (callback != null) { callback.OnFinished(false); }

                return false;
            }

            // The output folder is created up front, so it exists even when no entry is extracted.
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }

            ZipEntry zipEntry = null;
            
            // Exceptions from reading entries are not caught in this method, so they reach the
            // caller without OnFinished being called.
            using (ZipInputStream zipInputStream = new ZipInputStream(inputStream))
            {
                if (!string.IsNullOrEmpty(password)) { zipInputStream.Password = password; }

                while ((zipEntry = zipInputStream.GetNextEntry()) != null)
                {
                    // Entries with an empty name are skipped without asking the callback.
                    if (string.IsNullOrEmpty(zipEntry.Name)) { continue; }

                    if (callback != null)
                    {
                        if (!callback.OnPreUnzip(zipEntry)) { continue; }
                    }

                    string filePath;

                    // An entry whose path would land outside outputPath aborts the whole
                    // extraction. Entries already written stay on disk.
                    if (!TryGetEntryPath(outputPath, zipEntry.Name, out filePath))
                    {
                        UnityEngine.Debug.LogError("Unzip Error \n entry outside output path: " + zipEntry.Name);

                        if (callback != null) { callback.OnFinished(false); }

                        return false;
                    }

                    if (zipEntry.IsDirectory)
                    {
                        Directory.CreateDirectory(filePath);
                    }
                    else
                    {
                        try
                        {
                            // Archives without folder entries still get each file's folder.
                            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                            using (FileStream fileStream = File.Create(filePath))
                            {
                                // Copies in 1 KB chunks until Read returns 0, so large entries are
                                // never held whole in memory.
                                byte[] buffer = new byte[1024];

                                while (true)
                                {
                                    int size = zipInputStream.Read(buffer, 0, buffer.Length);

                                    if (size <= 0) { break; }

                                    fileStream.Write(buffer, 0, size);
                                }

                                if (callback != null) { callback.OnPostUnzip(zipEntry); }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be created or written stops extraction at that
                            // entry.
                            UnityEngine.Debug.LogError("Unzip Error \n " + ex.ToString());

                            if (callback != null) { callback.OnFinished(false); }

                            return false;
                        }
                    }
                }
            }

            if (callback != null) { callback.OnFinished(true); }

            return true;
        }

        private static bool TryGetEntryPath(string outputPath, string entryName, out string filePath)
        {
            // Example: outputPath /data/out becomes root /data/out/. The entry /a.txt, as ZipFile
            // names top-level files, is trimmed to a.txt and resolves to /data/out/a.txt, which is
            // accepted. The entry ../x resolves to /data/x and is rejected.
            string root = Path.GetFullPath(outputPath);

            // The trailing separator keeps a sibling such as /data/outside from passing the prefix
            // test for /data/out.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            filePath = Path.GetFullPath(Path.Combine(root, entryName.TrimStart('/', '\\')));

            return filePath.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// 压缩文件
        /// </summary>
        /// <param name="filePath"> 需要压缩的文件路径(绝对路径) </param>
        /// <param name="parentRelPath"> 压缩文件目录相对磁盘路径 </param>
        /// <param name="zipOutputStream"> 压缩文件流 </param>
        /// <returns> 压缩结果 </returns>
        private static bool ZipFile(string filePath, string parentRelPath, ZipOutputStream zipOutputStream, ZipCallbackBase callback = null)
        {
            ZipEntry zipEntry = null;

            FileStream fileStream = null;
            try
            {
                // parentRelPath is joined with a forward slash, so an empty parent gives /name and
                // a parent folder gives folder/name.
                zipEntry = new ZipEntry(parentRelPath + "/" + Path.GetFileName(filePath));

                zipEntry.DateTime = DateTime.Now;

                if (callback != null)
                {
                    // A declined entry returns true, so the caller does not treat skipping as an
                    // error.
                    if (!callback.OnPreZip(zipEntry)) { return true; }
                }

                fileStream = File.OpenRead(filePath);

                // The whole file is read into one buffer sized to its length, and that length is
                // set as the entry's Size before the entry is opened.
                byte[] buffer = new byte[fileStream.Length];

                fileStream.Read(buffer, 0, buffer.Length);
                fileStream.Close();

                zipEntry.Size = buffer.Length;

                zipOutputStream.PutNextEntry(zipEntry);

                zipOutputStream.Write(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("Zip " + filePath + " Error \n" + ex.ToString());

                return false;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }

            if (callback != null) { callback.OnPostZip(zipEntry); }

            return true;
        }

        /// <summary>
        /// 压缩文件夹
        /// </summary>
        /// <param name="folderPath"> 需要压缩的文件夹路径(绝对路径) </param>
        /// <param name="parentRelPath"> 压缩文件夹相对磁盘路径 </param>
        /// <param name="zipOutputStream"> 压缩文件夹流 </param>
        /// <returns> 压缩结果 </returns>
        private static bool ZipDirectory(string folderPath, string parentRelPath, ZipOutputStream zipOutputStream, ZipCallbackBase callback = null)
        {
            ZipEntry zipEntry = null;

            try
            {
                // Folder entries end in / and have size 0. Names are joined with Path.Combine, so
                // below the top level they carry the platform's separator; on Windows a nested
                // folder becomes top\sub/.
                zipEntry = new ZipEntry(Path.Combine(parentRelPath, Path.GetFileName(folderPath) + "/"));

                zipEntry.DateTime = DateTime.Now;
                zipEntry.Size = 0;

                if (callback != null)
                {
                    // Declining a folder skips its files and subfolders too, and still counts as
                    // success.
                    if (!callback.OnPreZip(zipEntry)) { return true; }
                }

                zipOutputStream.PutNextEntry(zipEntry);
                zipOutputStream.Flush();

                // Files are written first, each named under this folder's relative path.
                // Subfolders then recurse with that same path as their parent.
                string[] filePaths = Directory.GetFiles(folderPath);
                for (int i = 0; i < filePaths.Length; i++)
                {
                    ZipFile(filePaths[i], Path.Combine(parentRelPath, Path.GetFileName(folderPath)), zipOutputStream, callback);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("Zip " + folderPath + " Error\n" + ex.ToString());

                return false;
            }

            // Subfolders are listed outside the try, so an error here propagates out of Zip
            // instead of returning false.
            string[] folderPaths = Directory.GetDirectories(folderPath);

            for (int i = 0; i < folderPaths.Length; i++)
            {
                // A failing subfolder stops the walk and fails this folder, so Zip fails too.
                if (!ZipDirectory(folderPaths[i], Path.Combine(parentRelPath, Path.GetFileName(folderPath)), zipOutputStream, callback))
                {
                    return false;
                }
            }

            // The folder's OnPostZip comes after everything inside it, so the walk is post-order.
            if (callback != null) { callback.OnPostZip(zipEntry); }

            return true;
        }
    }
}
