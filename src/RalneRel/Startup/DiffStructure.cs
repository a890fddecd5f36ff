/*
 * Holds the result of comparing a remote manifest with a local one: the paths to add, modify and
 * delete, plus the total remote size of the first two groups.
 */
using System.Collections.Generic;

namespace CalriZo.GalsaTra.Updater
{
    public class DiffStructure
    {
        public long NeadUpdateBytes;
        public List<string> AddFileList;
        public List<string> ModFileList;
        public List<string> DelFileList;

        /// <summary>
        /// Returns additions first, then modifications; deletions are left out because nothing is
        /// downloaded for them.
        /// </summary>
        public List<string> GetAllNeedDownloadFileList()
        {
            var list = new List<string>(AddFileList.Count + ModFileList.Count);
            list.AddRange(AddFileList);
            list.AddRange(ModFileList);
            return list;
        }
    }
}
