using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The files and folders of a drag-and-drop or clipboard data object (the file drop list).
    /// </summary>
    public class WindowsFileData : FileData
    {
        public static bool IsValidFileDatas(IDataObject dataObject)
        {
            return dataObject != null && dataObject.GetDataPresent(DataFormats.FileDrop);
        }

        public static IEnumerable<FileData> GetFileDatas(IDataObject dataObject)
        {
            var paths = (string[])dataObject.GetData(DataFormats.FileDrop);

            return paths.SelectMany(p => FileData.GetFileDatas(p));
        }
    }
}
