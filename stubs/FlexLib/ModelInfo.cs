// Stand-in for FlexLib's ModelInfo: no product table; every model is described alike:
// eight slices A-H (as DAX's eight RX channels) and as many panadapters, no diversity (features stay unlicensed), no 2 m or 4 m band, no image.
using System.Collections.Generic;

namespace Flex.Smoothlake.FlexLib
{
    public class ModelInfo
    {
        public List<string> SliceList { get; } = new List<string> { "A", "B", "C", "D", "E", "F", "G", "H" };
        public int MaxPanadapters => SliceList.Count;
        public bool IsDiversityAllowed { get; }
        public bool Has2Meters { get; }
        public bool Has4Meters { get; }
        public string ImageSource { get; }

        public static ModelInfo GetModelInfoForModel(string model) => new ModelInfo();
    }
}
