/*
 * Scores the distance between two integer fingerprints while tolerating bit noise and small timing
 * drift. Two values count as similar when they differ in at most nBitsTreshold bits, and BuildMap
 * records, for each value of the shorter fingerprint, every similar position in the longer one.
 * FindMaxLengthSimilarityBlocks slides the shorter fingerprint across the longer one, first in
 * steps of 10 and then one by one around the best coarse offset, using GetMaxSimilarityForIndex to
 * count matches at each offset. Compare turns the best count into a score scaled by
 * fGoodValuesKoeffNeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolraVio.Downloader.YoutubeContentSearcher.Fingerprints
{
    public class MsbdFingerprintComparer : IFingerprintsComparer
    {
        #region Constants

        #endregion

        #region Constructors

        #endregion

        #region IFingerprintsComparer

        /// <summary>
        /// Null arguments throw ArgumentNullException, and arguments that are not int arrays throw
        /// InvalidCastException. Worked example with the defaults: a shorter fingerprint of 100
        /// values with 70 matched gives (1 - 0.7) / 0.6 = 0.5, while exactly 40 matched gives 1.0,
        /// so lower scores mean closer fingerprints.
        /// </summary>
        public float Compare(object firstFingerprint, object secondFingerprint)
        {
            if (firstFingerprint == null)
            {
                throw new ArgumentNullException("firstFingerprint");
            }

            if (secondFingerprint == null)
            {
                throw new ArgumentNullException("secondFingerprint");
            }

            var array1 = firstFingerprint as int[];
            var array2 = secondFingerprint as int[];

            if (array1 == null)
            {
                throw new InvalidCastException("firstFingerprint");
            }

            if (array2 == null)
            {
                throw new InvalidCastException("secondFingerprint");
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
            var value = FindMaxLengthSimilarityBlocks(map, shortArray.Length, longArray.Length);
            // Because the score is divided by fGoodValuesKoeffNeeded, that field must be non-zero;
            // it also sets the slide range, so changing it shifts both the range and the scale.
            return ((1.0f - ((float)value / shortArray.Length)) / fGoodValuesKoeffNeeded);
        }
        #endregion

        #region Fields

        /// <summary>
        /// Fraction that tunes both the slide range and the final scale; it is public, mutable and
        /// read on every Compare.
        /// </summary>
        public float fGoodValuesKoeffNeeded = 0.6f;
        /// <summary>
        /// Maximum number of differing bits for two values to count as similar; a value of 0 would
        /// require exact equality.
        /// </summary>
        public int nBitsTreshold = 5;

        #endregion

        #region Methods

        /// <summary>
        /// Pairs short index i with long index longIndex + i. A negative longIndex skips the first
        /// -longIndex short values, and checkLength is capped once, from the starting offset, so
        /// positions start out below longLength; later drift can move past that, which only yields
        /// no match. When the exact position fails, shifts of +1, -1, +2 and -2 are tried in that
        /// order, and a successful shift is kept for all later values, so the alignment can drift;
        /// a value with no match is simply not counted.
        /// </summary>
        private int GetMaxSimilarityForIndex(int[][] map, int longIndex, int longLength)
        {
            int similarityLength = 0;

            int offset = 0;
            if (longIndex < 0)
            {
                offset = (longIndex * (-1));
            }
            int checkLength = map.Length;
            if ((longIndex + checkLength) > longLength)
            {
                checkLength = longLength - longIndex;
            }

            for (int i = offset; i < checkLength; i++)
            {
                if (map[i].Contains(longIndex + i))
                {
                    similarityLength++;
                }
                else if (map[i].Contains(longIndex + i + 1))
                {
                    similarityLength++;
                    longIndex++;
                }
                else if (map[i].Contains(longIndex + i - 1))
                {
                    similarityLength++;
                    longIndex--;
                }
                else if (map[i].Contains(longIndex + i + 2))
                {
                    similarityLength++;
                    longIndex += 2;
                }
                else if (map[i].Contains(longIndex + i - 2))
                {
                    similarityLength++;
                    longIndex -= 2;
                }
            }

            return similarityLength;
        }

        public int FindMaxLengthSimilarityBlocks(int[][] map, int shortLength = 100, int longLength = 100)
        {
            int maxLength = 0;
            int maxIndex = 0;

            // Coarse pass: with the defaults, offsets run from about -0.4 × shortLength (truncated
            // toward zero) up to, but not including, longLength - 0.6 × shortLength in steps of
            // 10, so the shorter fingerprint may hang off either end by up to about 40 percent.
            int startOffset = (int)(-(1 - fGoodValuesKoeffNeeded) * shortLength);
            int endOffset = longLength - (int)(fGoodValuesKoeffNeeded * shortLength);
            for (int longInd = startOffset; longInd < endOffset; longInd += 10)
            {
                int similarityLength = GetMaxSimilarityForIndex(map, longInd, longLength);
                if (maxLength < similarityLength)
                {
                    maxLength = similarityLength;
                    maxIndex = longInd;
                }
            }

            // Fine pass: when the best offset came from the coarse pass, maxIndex - startOffset is
            // a multiple of 10, so this rescans the 20 offsets from maxIndex - 10 to maxIndex + 9
            // one at a time. Example: a coarse best at 21 rescans offsets 11 through 30. Ties keep
            // the earlier offset, because only a strictly larger count replaces the best; if
            // nothing matched at all, maxIndex stays 0 and the window is placed near zero.
            startOffset = maxIndex - ((maxIndex - startOffset) % 10) - 10;
            endOffset = startOffset + 20;
            for (int longInd = startOffset; longInd < endOffset; longInd++)
            {
                int similarityLength = GetMaxSimilarityForIndex(map, longInd, longLength);
                if (maxLength < similarityLength)
                {
                    maxLength = similarityLength;
                    maxIndex = longInd;
                }
            }

            return maxLength;
        }

        /// <summary>
        /// Built the same way as in FingerprintComparer but with the bit threshold, so one short
        /// value may map to many long positions.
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

        /// <summary>
        /// Population count of the XOR, written out for all 32 bits; for example, 0b1010 and 0b0110
        /// XOR to 0b1100 and differ in 2 bits.
        /// </summary>
        private int ComputeBitsDifference(int value1, int value2)
        {
            uint uvalue = unchecked((uint)(value1 ^ value2));
            return 0 +
                   (int)((uvalue >> 0) & 1) +
                   (int)((uvalue >> 1) & 1) +
                   (int)((uvalue >> 2) & 1) +
                   (int)((uvalue >> 3) & 1) +
                   (int)((uvalue >> 4) & 1) +
                   (int)((uvalue >> 5) & 1) +
                   (int)((uvalue >> 6) & 1) +
                   (int)((uvalue >> 7) & 1) +
                   (int)((uvalue >> 8) & 1) +
                   (int)((uvalue >> 9) & 1) +
                   (int)((uvalue >> 10) & 1) +
                   (int)((uvalue >> 11) & 1) +
                   (int)((uvalue >> 12) & 1) +
                   (int)((uvalue >> 13) & 1) +
                   (int)((uvalue >> 14) & 1) +
                   (int)((uvalue >> 15) & 1) +
                   (int)((uvalue >> 16) & 1) +
                   (int)((uvalue >> 17) & 1) +
                   (int)((uvalue >> 18) & 1) +
                   (int)((uvalue >> 19) & 1) +
                   (int)((uvalue >> 20) & 1) +
                   (int)((uvalue >> 21) & 1) +
                   (int)((uvalue >> 22) & 1) +
                   (int)((uvalue >> 23) & 1) +
                   (int)((uvalue >> 24) & 1) +
                   (int)((uvalue >> 25) & 1) +
                   (int)((uvalue >> 26) & 1) +
                   (int)((uvalue >> 27) & 1) +
                   (int)((uvalue >> 28) & 1) +
                   (int)((uvalue >> 29) & 1) +
                   (int)((uvalue >> 30) & 1) +
                   (int)((uvalue >> 31) & 1);
        }

        private bool CheckIsSimilar(int value1, int value2)
        {
            // With the default threshold of 5, values that differ in up to 5 of their 32 bits are
            // similar.
            return ComputeBitsDifference(value1, value2) <= nBitsTreshold;
        }

        #endregion
    }
}
