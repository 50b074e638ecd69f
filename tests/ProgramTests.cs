/*
 * Runs the built ImageFatGenerator as a child process through dotnet, each run in a new temp
 * folder whose "fs" subfolder is the source tree, then reads the outputs back: the FAT image
 * through DiscUtils, the .lzbin through SharpCompress LZMA decoding, and the .mhx through a local
 * S-record parser. MakeFolder and MakeSampleFolder build the inputs, Run returns the exit code and
 * standard output, and ReadFiles with AssertHoldsSampleFiles compares image contents to the
 * sample. The only state shared between tests is the read-only tu8Big content.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DiscUtils.Fat;
using SharpCompress.Compressors.LZMA;
using Xunit;

namespace TALRIRIX.Tools.Tests
{
    /// <summary>
    /// Runs the built program as a separate process, the way a user runs it, in a new folder
    /// that holds the source folder "fs" and receives the outputs.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The i/256 term shifts each 256-byte block, so no two blocks are equal. For example,
        /// i=300 gives 2100+1=2101, which is byte 53. A block written in the wrong place or written
        /// twice therefore shows up as a mismatch.
        /// </summary>
        static readonly byte[] tu8Big = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7 + i / 256)).ToArray();

        static (int s32Exit, string strOutput) Run(string strWorkDir, params string[] tstrArgs)
        {
            // Only standard output is redirected, because every message the tests check is read
            // from it.
            ProcessStartInfo objStart = new ProcessStartInfo("dotnet") { WorkingDirectory = strWorkDir, RedirectStandardOutput = true };
            // The program DLL is expected next to the test assembly. ArgumentList passes each
            // argument as its own item, with no manual quoting.
            objStart.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ImageFatGenerator.dll"));
            foreach (string strArg in tstrArgs)
            {
                objStart.ArgumentList.Add(strArg);
            }
            using Process objProcess = Process.Start(objStart);
            // The output is read to the end before WaitForExit, so a full pipe cannot block the
            // child while the test waits on it.
            string strOutput = objProcess.StandardOutput.ReadToEnd();
            objProcess.WaitForExit();
            return (objProcess.ExitCode, strOutput);
        }

        /// <summary>
        /// A new work folder whose "fs" holds the given files (relative path, content).
        /// </summary>
        static string MakeFolder(params (string strPath, byte[] tu8Data)[] tFiles)
        {
            // Each call gets its own unique folder, so tests cannot see each other's outputs. The
            // folder is not deleted afterwards.
            string strWorkDir = Directory.CreateTempSubdirectory("imgfat").FullName;
            foreach ((string strPath, byte[] tu8Data) in tFiles)
            {
                string strFile = Path.Combine(strWorkDir, "fs", strPath);
                // This also creates "fs" itself and nested folders such as "sub". With no files
                // given, no "fs" folder exists.
                Directory.CreateDirectory(Path.GetDirectoryName(strFile));
                File.WriteAllBytes(strFile, tu8Data);
            }
            return strWorkDir;
        }

        static string MakeSampleFolder()
        {
            // The sample covers a small file, a file spanning several blocks, a zero-length file,
            // a subfolder, and a name with spaces that needs a short name.
            return MakeFolder(("small.txt", "hello\n"u8.ToArray()), ("big.bin", tu8Big), ("empty.dat", new byte[0]),
                ("sub/inner.txt", "inner\n"u8.ToArray()), ("long file name.txt", "long\n"u8.ToArray()));
        }

        /// <summary>
        /// Every file of the image with its content, by path from the root.
        /// </summary>
        static Dictionary<string, byte[]> ReadFiles(FatFileSystem objFs)
        {
            // Each path has its leading '/' trimmed, so keys read like "SUB/INNER.TXT".
            return objFs.GetFiles("", "*.*", SearchOption.AllDirectories).ToDictionary(s => s.TrimStart('/'), s =>
            {
                using Stream objStream = objFs.OpenFile(s, FileMode.Open);
                MemoryStream objData = new MemoryStream();
                objStream.CopyTo(objData);
                return objData.ToArray();
            });
        }

        static void AssertHoldsSampleFiles(FatFileSystem objFs)
        {
            Dictionary<string, byte[]> dicFiles = ReadFiles(objFs);
            // Only uppercase 8.3 names are expected. "long file name.txt" becomes LONG_F~1.TXT.
            // Sorting ordinally makes the check independent of enumeration order.
            Assert.Equal(new[] { "BIG.BIN", "EMPTY.DAT", "LONG_F~1.TXT", "SMALL.TXT", "SUB/INNER.TXT" }, dicFiles.Keys.OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(tu8Big, dicFiles["BIG.BIN"]);
            // The empty file must still exist, with zero length.
            Assert.Empty(dicFiles["EMPTY.DAT"]);
            Assert.Equal("long\n"u8.ToArray(), dicFiles["LONG_F~1.TXT"]);
            Assert.Equal("hello\n"u8.ToArray(), dicFiles["SMALL.TXT"]);
            Assert.Equal("inner\n"u8.ToArray(), dicFiles["SUB/INNER.TXT"]);
        }

        /// <summary>
        /// Checks the S0 ... S3 ... S7 layout and each record's count and checksum, and returns the
        /// data records as (address, bytes).
        /// </summary>
        static List<(ulong u64Addr, byte[] tu8Data)> ReadMhx(string strFile)
        {
            string[] tstrLines = File.ReadAllLines(strFile);
            List<(ulong, byte[])> lstData = new List<(ulong, byte[])>();
            for (int i = 0; i < tstrLines.Length; i++)
            {
                // Dropping the two-character type leaves the hex bytes: the count, then the
                // address, the data and the checksum.
                byte[] tu8Record = Convert.FromHexString(tstrLines[i].Substring(2));
                // The first record must be S0, the last S7, and every record between them S3.
                Assert.Equal(i == 0 ? "S0" : i == tstrLines.Length - 1 ? "S7" : "S3", tstrLines[i].Substring(0, 2));
                // The count byte equals the number of bytes that follow it.
                Assert.Equal(tu8Record.Length - 1, tu8Record[0]);
                // The checksum is the one's complement of the other bytes' sum, so the full sum's
                // low byte is 0xFF. For example, count 05 with address 00000000 and checksum FA
                // sums to FF.
                Assert.Equal(0xFF, tu8Record.Sum(b => b) & 0xFF);
                if (tstrLines[i][1] == '3')
                {
                    // Characters 4 to 11 hold the 32-bit address. The data runs from byte 5, after
                    // the count and the four address bytes, up to the checksum.
                    lstData.Add(((ulong)Convert.ToUInt32(tstrLines[i].Substring(4, 8), 16), tu8Record[5..^1]));
                }
            }
            Assert.NotEmpty(lstData);
            return lstData;
        }

        [Fact]
        public void ArgumentChecks_PrintTheirMessageAndExit1()
        {
            // Every case must exit with 1, print output starting with a "----" banner, and include
            // its message. 20971521 is odd, so it cannot be a multiple of any cluster size.
            string strWorkDir = MakeSampleFolder();
            (string[] tstrArgs, string strMessage)[] tChecks =
            {
                (new string[0], "Usage: "),
                (new[] { "img.bin", "nofolder" }, "Invalid Source Path"),
                (new[] { "img.bin", "fs", "20971520", "3", "0" }, "Sector nb must be a power of 2"),
                (new[] { "img.bin", "fs", "20971521", "4", "0" }, "Image size must be a multiple of cluster size"),
            };

            foreach ((string[] tstrArgs, string strMessage) in tChecks)
            {
                (int s32Exit, string strOutput) = Run(strWorkDir, tstrArgs);
                Assert.Equal(1, s32Exit);
                Assert.StartsWith("----", strOutput);
                Assert.Contains(strMessage, strOutput);
            }
        }

        [Fact]
        public void NameAndPath_WritesImageLzbinAndMhx()
        {
            string strWorkDir = MakeSampleFolder();
            Directory.CreateDirectory(Path.Combine(strWorkDir, "out"));

            (int s32Exit, string strOutput) = Run(strWorkDir, "out/img.bin", "fs");

            Assert.Equal(0, s32Exit);
            Assert.Contains("Creation MHX file done !", strOutput);
            byte[] tu8Image = File.ReadAllBytes(Path.Combine(strWorkDir, "out/img.bin"));
            using (FatFileSystem objFs = new FatFileSystem(new MemoryStream(tu8Image)))
            {
                AssertHoldsSampleFiles(objFs);
            }

            // The .lzbin and .mhx land in the work folder, named after the image's stem, even
            // though the image goes to "out".
            byte[] tu8Lzbin = File.ReadAllBytes(Path.Combine(strWorkDir, "img.lzbin"));
            // Bytes 5 to 12 hold the uncompressed length, little-endian, after the 5 property
            // bytes.
            long s64Size = BitConverter.ToInt64(tu8Lzbin, 5);
            LzmaStream objDecoder = new LzmaStream(tu8Lzbin[..5], new MemoryStream(tu8Lzbin[13..]), tu8Lzbin.Length - 13, s64Size);
            MemoryStream objDecoded = new MemoryStream();
            objDecoder.CopyTo(objDecoded);
            Assert.Equal(tu8Image, objDecoded.ToArray());

            // With no address argument, the data starts at address 0.
            Assert.Equal(0UL, ReadMhx(Path.Combine(strWorkDir, "img.mhx"))[0].u64Addr);

            // Content above the 1024000-byte floor still leaves room for the FATs
            byte[] tu8Large = Enumerable.Range(0, 2097152).Select(i => (byte)(i / 3)).ToArray();
            // The content is 2097152 bytes, following a pattern that advances every third byte.
            strWorkDir = MakeFolder(("large.bin", tu8Large));
            Assert.Contains("Creation MHX file done !", Run(strWorkDir, "img.bin", "fs").strOutput);
            using FatFileSystem objLargeFs = new FatFileSystem(File.OpenRead(Path.Combine(strWorkDir, "img.bin")));
            Assert.Equal(tu8Large, ReadFiles(objLargeFs)["LARGE.BIN"]);
        }

        [Fact]
        public void TargetAddress_MhxHoldsLengthThenLzbinAtThatAddress()
        {
            string strWorkDir = MakeSampleFolder();

            // The fourth argument gives the load address in hex.
            Assert.Contains("Creation MHX file done !", Run(strWorkDir, "img.bin", "fs", "0x10000000").strOutput);
            byte[] tu8Lzbin = File.ReadAllBytes(Path.Combine(strWorkDir, "img.lzbin"));
            List<(ulong u64Addr, byte[] tu8Data)> lstData = ReadMhx(Path.Combine(strWorkDir, "img.mhx"));
            Assert.Equal(0x10000000UL, lstData[0].u64Addr);
            // The buffer is prefilled with 0xFF and sized for 4 length bytes plus the .lzbin. Each
            // record is copied to its offset from the base address.
            byte[] tu8Laid = Enumerable.Repeat((byte)0xFF, 4 + tu8Lzbin.Length).ToArray();
            foreach ((ulong u64Addr, byte[] tu8Data) in lstData)
            {
                tu8Data.CopyTo(tu8Laid, (int)(u64Addr - 0x10000000UL));
            }
            // The first four bytes hold the .lzbin length big-endian. For example, a length of
            // 0x1234 is stored as 00 00 12 34.
            Assert.Equal(new byte[] { (byte)(tu8Lzbin.Length >> 24), (byte)(tu8Lzbin.Length >> 16), (byte)(tu8Lzbin.Length >> 8), (byte)tu8Lzbin.Length }, tu8Laid[..4]);
            Assert.Equal(tu8Lzbin, tu8Laid[4..]);
        }

        /// <summary>
        /// For the same 20971520-byte image, 4 sectors per cluster must give FAT16 and 128 must
        /// give FAT12, because larger clusters mean fewer of them.
        /// </summary>
        [Theory]
        [InlineData(4, FatType.Fat16)]
        [InlineData(128, FatType.Fat12)]
        public void SizeAndSectors_ImageOfThatSizeAndClusterSize(int s32Sectors, FatType enumFat)
        {
            string strWorkDir = MakeSampleFolder();

            Assert.Contains("Creation MHX file done !", Run(strWorkDir, "img.bin", "fs", "20971520", s32Sectors.ToString(), "0").strOutput);
            byte[] tu8Image = File.ReadAllBytes(Path.Combine(strWorkDir, "img.bin"));
            Assert.Equal(20971520, tu8Image.Length);
            using FatFileSystem objFs = new FatFileSystem(new MemoryStream(tu8Image));
            Assert.Equal(enumFat, objFs.FatVariant);
            Assert.Equal(s32Sectors, objFs.SectorsPerCluster);
            AssertHoldsSampleFiles(objFs);
        }

        [Fact]
        public void ShortNames_StemDropsALetterPerCounterDigitAndSiblingsStayUnique()
        {
            // The 100 long names need numeric tails, and "a-b.txt" and "a_b.txt" map to the same
            // short name.
            string strWorkDir = MakeFolder(Enumerable.Range(1, 100).Select(i => ($"long name {i}.txt", new byte[] { (byte)i }))
                .Append(("a-b.txt", new byte[1])).Append(("a_b.txt", new byte[1])).ToArray());

            Assert.Contains("Creation MHX file done !", Run(strWorkDir, "img.bin", "fs").strOutput);
            using FatFileSystem objFs = new FatFileSystem(File.OpenRead(Path.Combine(strWorkDir, "img.bin")));
            // The stem gives up one letter per extra tail digit so the name stays within 8
            // characters: ~1 to ~9 keep "LONG_N", ~10 to ~99 keep "LONG_", and ~100 keeps "LONG".
            // The colliding pair gets A_B and A_B~1.
            IEnumerable<string> lstExpected = Enumerable.Range(1, 9).Select(i => $"LONG_N~{i}.TXT").Concat(Enumerable.Range(10, 90).Select(i => $"LONG_~{i}.TXT"))
                .Append("LONG~100.TXT").Append("A_B.TXT").Append("A_B~1.TXT");
            Assert.Equal(lstExpected.OrderBy(s => s, StringComparer.Ordinal), ReadFiles(objFs).Keys.OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void Failures_PrintTheirErrorAndExit1()
        {
            (int s32Exit, string strOutput) tRun = Run(MakeFolder(("a.bin", new byte[600000]), ("b.bin", new byte[600000])), "img.bin", "fs", "1024000", "4", "0");
            Assert.Equal(1, tRun.s32Exit);
            Assert.Contains("Write error :7", tRun.strOutput);
            Assert.Contains("Error when browsing FAT model !", tRun.strOutput);

            // The output folder "nofolder" does not exist, so creating the image fails.
            tRun = Run(MakeSampleFolder(), "nofolder/img.bin", "fs");
            Assert.Equal(1, tRun.s32Exit);
            Assert.Contains("Error when creating image ! Could not find a part of the path", tRun.strOutput);
        }
    }
}
