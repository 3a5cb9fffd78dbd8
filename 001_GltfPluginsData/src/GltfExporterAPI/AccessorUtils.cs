using System.Collections.Generic;

namespace GltfPluginsData.GltfExporterAPI;

    internal static class AccessorUtils
{
    public static float[] MaxValueForVec3(this List<float> list)
    {
        var max = new[] { list[0], list[1], list[2] };
        for (int i = 3; i < list.Count; i += 3)
        {
            if (list[i] > max[0])
            {
                max[0] = list[i];
            }

            if (list[i + 1] > max[1])
            {
                max[1] = list[i + 1];
            }

            if (list[i + 2] > max[2])
            {
                max[2] = list[i + 2];
            }
        }
        return max;
    }

    public static float[] MinValueForVec3(this List<float> list)
    {
        var min = new[] { list[0], list[1], list[2] };
        for (int i = 3; i < list.Count; i += 3)
        {
            if (list[i] < min[0])
            {
                min[0] = list[i];
            }

            if (list[i + 1] < min[1])
            {
                min[1] = list[i + 1];
            }

            if (list[i + 2] < min[2])
            {
                min[2] = list[i + 2];
            }
        }
        return min;
    }
}
