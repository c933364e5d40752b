/*
 * Computes a Fletcher-style checksum by summing big-endian blocks of input bytes modulo 2^(8·b)−1,
 * then packs the running sum and the sum of sums into one ulong.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jallavia.Breeze.Runtime.ClientCamera;

public class FletcherChecksum
{
    private static IEnumerable<ulong> Blockify(byte[] inputAsBytes, int blockSize)
    {
        var i = 0;
        ulong currentValue = 0;
        while (i < inputAsBytes.Length)
        {
            // Bytes are shifted in big-endian order, and a short final block is yielded as is:
            // bytes 1, 2, 3 with size 2 give 0x0102 and 0x03.
            currentValue = (currentValue << 8) | inputAsBytes[i];
            i++;
            if (i % blockSize == 0 || i == inputAsBytes.Length)
            {
                yield return currentValue;
                currentValue = 0;
            }
        }
    }


    /// <summary>
    /// n is divided by 16 to get bytes per block; for example, 32 gives 2 bytes and modulus 65535.
    /// Values below 16 give 0, and non-empty input then divides by zero in Blockify.
    /// </summary>
    public static ulong GetChecksum(string inputWord, int n)
    {
        // Convert the inputWord string into bytes
        var bytesPerCycle = n / 16;
        var inputAsBytes = Encoding.ASCII.GetBytes(inputWord);
        return GetChecksum(inputAsBytes, bytesPerCycle);
    }

    public static ulong GetChecksum(byte[] inputAsBytes, int bytesPerCycle)
    {
        // Calculate 2^(8 * b_per_cycle) - 1
        var maxPower = (ulong)(Math.Pow(2, 8 * bytesPerCycle) - 1);
        ulong values = 0;
        ulong projectIndex = 0;


        foreach (var block in Blockify(inputAsBytes, bytesPerCycle))
        {
            // Update values with block and project_index update with values
            values = (values + block) % maxPower;
            projectIndex = (projectIndex + values) % maxPower;
        }

        // The sum of sums sits above the plain sum. Example: "ab" with n 16 uses one byte per
        // block and modulus 255; the sums go 97/97, then 195/37, so the result is 195 + 37·256 =
        // 9667.
        return values + (projectIndex * (maxPower + 1));
    }
}
