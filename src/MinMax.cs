using System;

namespace SM_MicroVario_Tool
{
    /// <summary>
    /// Wertebereich eines Eingabefelds, gefunden über den Namen des Steuerelements (putRanges, getMinMax).
    /// </summary>
    public class MinMax
    {
        public string Name { get; private set; }
        public int Min { get; private set; }
        public int Max { get; private set; }

        public MinMax(string name, int min, int max)
        {
            Name = name;
            Min = min;
            Max = max;
        }
    }
}
