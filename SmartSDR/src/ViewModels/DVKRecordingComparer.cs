using System.Collections;
using Flex.Smoothlake.FlexLib;

namespace SmartSDR.ViewModels
{
    /// <summary>
    /// Orders DVK recordings by Id.
    /// </summary>
    public class DVKRecordingComparer : IComparer
    {
        /// <summary>
        /// Non-recordings compare as null Ids, which Comparer.Default orders first.
        /// </summary>
        public int Compare(object x, object y) => Comparer.Default.Compare((x as DVKRecording)?.Id, (y as DVKRecording)?.Id);
    }
}
