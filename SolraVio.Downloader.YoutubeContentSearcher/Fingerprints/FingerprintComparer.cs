/*
 * Scores how different two integer fingerprints are by finding values that are exactly equal and
 * appear in the same order in both. Compare takes the shorter array as the probe. BuildMap lists,
 * for each probe value, every index in the longer array that holds the same value, and
 * FindMaxLengthSimilarityBlocks walks that map looking for the longest rising chain of positions.
 * The score is 1 minus the chain length divided by the probe length, so 0 means every probe value
 * was matched in order and 1 means none was.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolraVio.Downloader.YoutubeContentSearcher.Fingerprints
{
    public class FingerprintComparer : IFingerprintsComparer
    {
        #region IFingerprintsComparer

        /// <summary>
        /// Both arguments must be int arrays, otherwise ArgumentException is thrown. Example: short
        /// [5,7,9] against long [1,5,7,9] maps to [[1],[2],[3]], the chain length is 3 and the
        /// result is 1 - 3/3 = 0. An empty shorter array gives 0/0, which is NaN in float
        /// arithmetic.
        /// </summary>
        public float Compare(object firstFingerprint, object secondFingerprint)
        {
            var array1 = firstFingerprint as int[];
            var array2 = secondFingerprint as int[];

            if (array1 == null || array2 == null)
            {
                throw new System.ArgumentException();
            }

            int[] longArray;
            int[] shortArray;

            if (array1.Length >= array2.Length)
            {
                longArray = array1;
                shortArray = array2;
            }
            else
            {
                longArray = array2;
                shortArray = array1;
            }

            var map = BuildMap(longArray, shortArray);
            // Item1 holds a single element, the best chain length, so Sum only unwraps it; Item2
            // is not read.
            var value = FindMaxLengthSimilarityBlocks(shortArray.Length, map).Item1.Sum();
            return 1.0f - ((float)value / shortArray.Length);
        }
        #endregion

        #region Fields

        #endregion

        #region Methods

        /// <summary>
        /// For every probe start i, this builds a chain whose long-array positions must rise by
        /// exactly one for each matched probe value, and a probe entry with no matches is skipped
        /// without breaking the chain. When the next position is missing, the same j is retried as
        /// a new chain start above the last position. The count keeps growing across such restarts,
        /// so the result is the matched total along one rising path rather than a single unbroken
        /// run.
        /// </summary>
        private System.Tuple<int[], int[]> FindMaxLengthSimilarityBlocks(int shortLength, int[][] map)
        {
            int maxLength = 0;

            for (int i = 0; i < shortLength; i++)
            {
                int similarityLength = 0;
                int lastValue = -1;
                bool isFirstPosition = false;

                for (int j = i; j < shortLength; j++)
                {
                    if (map[j].Length == 0)
                    {
                        continue;
                    }

                    if (!isFirstPosition)
                    {
                        for (int k = 0; k < map[j].Length; k++)
                        {
                            if (lastValue >= map[j][k])
                            {
                                continue;
                            }

                            lastValue = map[j][k];
                            similarityLength++;
                            isFirstPosition = true;
                            break;
                        }

                        continue;
                    }

                    if (map[j].Contains(lastValue + 1))
                    {
                        lastValue++;
                        similarityLength++;
                        continue;
                    }
                    else
                    {
                        isFirstPosition = false;
                        // Stepping j back makes the loop reconsider this probe value as a fresh
                        // start, which must then pick a long index greater than lastValue.
                        j--;
                        continue;
                    }
                }

                if (similarityLength > maxLength)
                {
                    maxLength = similarityLength;
                }
            }

            int maxDifference = shortLength - maxLength;
            return System.Tuple.Create(new int[] { maxLength }, new int[] { maxDifference });
        }

        /// <summary>
        /// map[i] lists, in ascending order, every index j of the long array whose value counts as
        /// similar to short[i]; building it takes short length times long length comparisons.
        /// </summary>
        private int[][] BuildMap(int[] longFingerprint, int[] shortFingerprint)
        {
            var map = new int[shortFingerprint.Length][];
            for (int i = 0; i < map.Length; i++)
            {
                var list = new List<int>();
                for (int j = 0; j < longFingerprint.Length; j++)
                {
                    if (CheckIsSimilar(longFingerprint[j], shortFingerprint[i]))
                    {
                        list.Add(j);
                    }
                }

                map[i] = list.ToArray();
            }

            return map;
        }

        private int ComputeBitsDifference(int value1, int value2)
        {
            // Casting to uint makes the right shift logical, so negative XOR results still reach
            // zero and the loop ends.
            uint uvalue = unchecked((uint)(value1 ^ value2));
            int result = 0;
            while (uvalue != 0)
            {
                if ((uvalue & 1) != 0) result++;
                uvalue >>= 1;
            }
            return result;
        }

        private bool CheckIsSimilar(int value1, int value2)
        {
            // Only bit-identical values count as similar in this comparer.
            return ComputeBitsDifference(value1, value2) == 0;
        }

        #endregion
    }
}
