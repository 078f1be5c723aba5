/*
 * Static helpers copy, delete, write and read files and folders, and download a URL to disk;
 * instances describe one entry of a folder listing as a path plus a type byte. CopyFolder and
 * DeleteTree recurse into subfolders, and the write helpers create a missing parent folder before
 * opening the file. Download picks an extension through GetExtName from the response content type,
 * saves the body under the given folder and returns a relative path with forward slashes.
 * GetFileList builds instances of this class, using 0 for each folder and 1 for each file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Collections;

namespace Simple
{
    /// <summary>
    /// 文件封装类
    /// </summary>
    public class File
    {
        /// <summary>
        /// Copies every file into the destination, overwriting files of the same name, then
        /// recurses into each subfolder so the whole tree is mirrored. A missing source folder
        /// makes the method do nothing and raise no error.
        /// </summary>
        public static void CopyFolder(string sourceDirName, string destDirName)
        {
            // Both paths get a trailing backslash so names can be appended by plain concatenation.
            // An empty path throws here because Substring gets a negative start.
            if (sourceDirName.Substring(sourceDirName.Length - 1) != "\\")
                sourceDirName += "\\";
            
            if (destDirName.Substring(destDirName.Length - 1) != "\\")
                destDirName += "\\";

            if (Directory.Exists(sourceDirName))
            {
                if (!Directory.Exists(destDirName))
                    Directory.CreateDirectory(destDirName);

                string srcPath;

                string[] files = Directory.GetFiles(sourceDirName);

                foreach (string path in files)
                {
                    srcPath = path;
                    System.IO.File.Copy(@srcPath, destDirName + System.IO.Path.GetFileName(srcPath), true);
                }
                
                string[] dirs = Directory.GetDirectories(sourceDirName);

                foreach (string path in dirs)
                {
                    srcPath = path;
                    // The subfolder name is the text after the last backslash, so a subfolder
                    // ending in \img is copied to destDirName + img.
                    File.CopyFolder(srcPath, destDirName + srcPath.Substring(srcPath.LastIndexOf("\\") + 1));
                }
            }
        }

        /// <summary>
        /// 递归删除文件夹
        /// </summary>
        /// <param name="path">文件夹路径</param>
        public static void DeleteTree(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);

            // Each file's attributes are reset to Normal first so that read-only or hidden files
            // can also be deleted.
            foreach (FileInfo fi in dir.GetFiles())
            {
                fi.Attributes = FileAttributes.Normal;
                fi.Delete();
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                // Subfolders are emptied and removed depth first, so the final non-recursive
                // Delete finds the folder empty.
                DeleteTree(di.FullName);
            }

            dir.Delete();
        }

        /// <summary>
        /// 写入文件
        /// </summary>
        public static void WriteFile(string path, byte[] data)
        {
            // The parent folder is created when missing, and FileMode.Create then replaces any
            // existing file with exactly the new bytes.
            DirectoryInfo dir = new FileInfo(path).Directory;

            if (!dir.Exists) dir.Create();

            using (FileStream fs = new System.IO.FileStream(path, FileMode.Create, FileAccess.Write))
            {
                fs.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// 写文本文件
        /// </summary>
        /// <param name="file">文件全名</param>
        /// <param name="text">内容</param>
        /// <param name="isAppend">是否追加(false为清空原文件)</param>
        public static void WriteText(string file, string text, bool isAppend)
        {
            FileInfo fileinfo = new FileInfo(file);
            if (!System.IO.Directory.Exists(fileinfo.Directory.ToString()))
                System.IO.Directory.CreateDirectory(fileinfo.Directory.ToString());
            // Encoding.UTF8 makes the writer emit a byte order mark when it writes from the start
            // of the file, which lets ReadText recognise the text as UTF-8.
            using (StreamWriter sr = new StreamWriter(file, isAppend, System.Text.Encoding.UTF8))
            {
                sr.Write(text);
            }
        }

        /// <summary>
        /// 写文本文件(为默认覆盖原文件)
        /// </summary>
        /// <param name="file">文件全名</param>
        /// <param name="text">内容</param>
        public static void WriteText(string file, string text)
        {
            File.WriteText(file, text, false);
        }

        /// <summary>
        /// 读入文本文件并输出为字符串格式
        /// </summary>
        /// <param name="file">文件全名</param>
        /// <returns>输出string</returns>
        public static string ReadText(string file)
        {
            string allContent;

            using (FileStream f = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                // Text is decoded with Encoding.Default unless the file begins with a byte order
                // mark, which this StreamReader constructor detects and follows instead.
                using (StreamReader sr = new StreamReader(f, System.Text.Encoding.Default))
                {
                    allContent = Convert.ToString(sr.ReadToEnd());
                }
            }

            return allContent;
        }

        /// <summary>
        /// 下载
        /// </summary>
        public static string Download(string url, string folder)
        {
            return Download(url, folder, null);
        }

        /// <summary>
        /// 下载并保存
        /// </summary>
        public static string Download(string url, string folder, string fileName)
        {
            // Returns null if the request fails; otherwise returns the saved file's path relative
            // to folder.
            string filePath = string.Empty;
            System.Net.WebResponse webresponse = null;
            try
            {
                webresponse = System.Net.WebRequest.Create(new Uri(url)).GetResponse();
            }
            catch
            {
                return null;
            }
            string fileName_ext = string.Empty;
            // Without a name, the file goes to folder\yyyyMM\dd\HHmmss.ext built from the local
            // clock, and the returned path includes the two date folders. With a name, it is
            // written to folder + name.ext and the returned path is just name.ext.
            if (fileName == null)
            {
                fileName_ext = string.Format("{0}.{1}", System.DateTime.Now.ToString("HHmmss"), File.GetExtName(webresponse.ContentType));
                // The invariant culture keeps the slash as a literal separator, and it is then
                // swapped for a backslash so yyyyMM and dd become two nested folders.
                string verpath = string.Format("{0}\\", System.DateTime.Now.ToString("yyyyMM/dd", System.Globalization.CultureInfo.InvariantCulture).Replace("/", "\\"));
                folder = string.Format("{0}{1}", folder.EndsWith("\\") ? folder : folder + "\\", verpath);
                filePath = verpath + fileName_ext;
            }
            else
                filePath = fileName_ext = string.Format("{0}.{1}", fileName, File.GetExtName(webresponse.ContentType));

            if (!System.IO.Directory.Exists(folder))
                System.IO.Directory.CreateDirectory(folder);

            using (System.IO.Stream stream = webresponse.GetResponseStream())
            {
                System.IO.BinaryReader btr = null;
                // For a content type with a parameter, such as text/html; charset=utf-8, the text
                // after the first equals sign is used as an encoding name. An unknown name makes
                // Encoding.GetEncoding throw.
                if (webresponse.ContentType.Contains("="))
                    btr = new System.IO.BinaryReader(stream, System.Text.Encoding.GetEncoding(webresponse.ContentType.Split('=')[1]));
                else
                    btr = new System.IO.BinaryReader(stream);
                using (System.IO.FileStream fstream = new System.IO.FileStream(folder + fileName_ext, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    // ContentLength bytes are read from the response and written, or fewer if the
                    // response ends first. Without a content length (-1, as with chunked transfer)
                    // the whole response is copied.
                    int length = (int)webresponse.ContentLength;
                    if (length < 0)
                        stream.CopyTo(fstream);
                    else
                    {
                        byte[] data = btr.ReadBytes(length);
                        fstream.Write(data, 0, data.Length);
                    }
                    fstream.Close();
                    stream.Close();
                    webresponse.Close();
                    return filePath.Replace("\\", "/");
                }
            }
        }

        /// <summary>
        /// 返回指定文件的扩展名
        /// </summary>
        public static string GetExtName(string contentType)
        {
            // Parameters after the first semicolon are dropped before lookup, so image/png; x=1
            // gives png. Any unlisted type, including one written in different case, gives null.
            Hashtable ht = new Hashtable();
            ht["application/zip"] = "zip";
            ht["audio/mpeg"] = "mp3";
            ht["text/html"] = "html";
            ht["text/plain"] = "txt";
            ht["image/png"] = "png";
            ht["image/x-png"] = "png";
            ht["image/bmp"] = "bmp";
            ht["image/gif"] = "gif";
            ht["image/jpeg"] = "jpg";
            ht["image/pjpeg"] = "jpg";
            return ht[contentType.Split(';')[0]] as string;
        }

        /// <summary>
        /// 根据路径返回该目录下的所有文件
        /// </summary>
        public static List<File> GetFileList(string path)
        {
            // Folders are listed first with type 0, then files with type 1, each holding the full
            // path returned by Directory.
            List<File> list = new List<File>();
            string[] arrFolder = Directory.GetDirectories(path);
            foreach (string str in arrFolder)
            {
                list.Add(new File(0, str));
            }

            string[] arrFile = Directory.GetFiles(path);
            foreach (string str in arrFile)
            {
                list.Add(new File(1, str));
            }

            return list;
        }

        public File(byte type, string path)
        {
            Type = type;
            Path = path;
        }

        public string Name
        {
            get
            {
                // Gives the part after the last backslash. A path without backslashes is returned
                // whole, and one ending in a backslash gives an empty name.
                string[] list = Path.Split('\\');
                return list[list.Length - 1];
            }
        }

        private string _Path;
        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        private byte _Type;
        public byte Type
        {
            get { return _Type; }
            set { _Type = value; }
        }
    }
}
