using System;
using System.IO;

namespace EvteTo.Agent.Utilities
{
    class FileUtil
    {
        /// <summary>
        /// Deletes the folder and everything in it. A null, empty or missing path does nothing.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            if (String.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }

            try
            {
                Directory.Delete(path, true);
                LogUtil.Log("Deleted " + path);
            }
            catch (Exception e)
            {
                LogUtil.Log(String.Format("WARNING: unable to delete {0}: {1}", path, e));
            }
        }
    }
}
