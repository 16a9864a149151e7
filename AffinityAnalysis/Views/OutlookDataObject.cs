using System.IO;
using System.Text;
using System.Windows;

namespace AffinityAnalysis.Views
{
    /// <summary>
    /// Reads items dragged from Outlook: "FileGroupDescriptor" gives the names of the dropped items
    /// (read from the FILEGROUPDESCRIPTORA block: a count, then 332-byte descriptors whose ANSI
    /// file name starts at byte 72); any other format is read from the dragged data as it is.
    /// </summary>
    public class OutlookDataObject
    {
        private const int FileDescriptorSize = 332;
        private const int FileNameOffset = 72;
        private const int FileNameLength = 260;

        private readonly IDataObject _data;

        public OutlookDataObject(IDataObject data)
        {
            _data = data;
        }

        public object GetData(string format)
        {
            if (format != "FileGroupDescriptor")
                return _data.GetData(format, true);

            var stream = (MemoryStream)_data.GetData("FileGroupDescriptor", true);
            var bytes = stream.ToArray();
            var count = bytes.Length >= 4 ? System.BitConverter.ToInt32(bytes, 0) : 0;
            var names = new string[count];
            for (int i = 0; i < count; i++)
            {
                var start = 4 + i * FileDescriptorSize + FileNameOffset;
                var end = start;
                while (end < start + FileNameLength && end < bytes.Length && bytes[end] != 0)
                    end++;
                names[i] = Encoding.Default.GetString(bytes, start, end - start);
            }
            return names;
        }
    }
}
