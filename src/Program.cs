/*
 * Builds a FAT filesystem image of a host directory in a RAM buffer through the native libfatfs
 * functions, then saves it raw, LZMA-compressed and as an S-record download file. Main parses the
 * arguments, and vBrowseDir mirrors the directory into a clFileSystemItem tree while adding
 * cluster-rounded sizes to a static counter that sets the image size when none is given.
 * s32CreateImg pins the image and descriptor buffers, formats the volume and has s32BrowseModel
 * copy every file in. Main then compresses the filled static image buffer, puts the compressed
 * length in front of it, and s32CreateS19 writes the result as records at the target address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using SevenZip.Compression.LZMA;

namespace TALRIRIX.Tools
{
    class Program
    {
        /// <summary>
        /// Opaque descriptor block handed to f_open, f_write and f_close; it is reached only
        /// through ptrFileDesc and cleared before each open.
        /// </summary>
        static byte[] tu8FileDesc = new byte[600];
        /// <summary>
        /// Holds the filesystem image. s32CreateImg allocates it and libfatfs fills it through a
        /// pinned pointer. Main reads it afterwards for compression, so nothing may replace it
        /// between the two steps.
        /// </summary>
        static byte[] tu8ImgBuffer;
        /// <summary>
        /// Address of the pinned tu8FileDesc. s32CreateImg sets it, and it stays valid only until
        /// that method frees the pin, so s32BrowseModel may run only from inside s32CreateImg.
        /// </summary>
        static IntPtr ptrFileDesc;


              

        // Check power of 2        
        static bool IsPowerOfTwo(ulong x)
        {
            // Clearing the lowest set bit leaves zero only when a single bit was set: 4 gives 100
            // & 011 = 0, and 6 gives 110 & 101 = 100. Zero also yields true, which Main rejects
            // separately.
            return (x & (x - 1)) == 0;
        }

        /// <summary>
        /// Concatenates the arrays in argument order into one new array sized by their summed
        /// lengths. Main uses it to put the 4-byte length before the compressed image.
        /// </summary>
        static byte[] Combine(params byte[][] arrays)
        {
            byte[] ret = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] data in arrays)
            {
                Buffer.BlockCopy(data, 0, ret, offset, data.Length);
                offset += data.Length;
            }
            return ret;
        }

        #region SRecord S19 Generator
        enum SRECType
        {
            BlockHeader,
            Data,
            RecordCount,
            EndOfBlock
        };

        /// <summary>
        /// Largest number of data bytes in one S3 record; s32CreateS19 also takes a shorter chunk
        /// as the end of the buffer.
        /// </summary>
        static UInt32 u32BytePerLine = 32;


        /// <summary>
        /// Formats one S-record as uppercase hex: type digit, count byte, a 4-byte address, the
        /// data and a checksum. Every type, the header and end records included, gets the 4-byte
        /// address field. Returns 0, or -1 for an unknown type with FstrRet left empty.
        /// </summary>
        static int s32WriteLineS19(SRECType FenumSrecType, ulong Fu32Addr, byte[] Ftu8Data, out string FstrRet)
        {
            StringBuilder strRecordLine = new StringBuilder();

            byte u8ByteCount = 0;
            byte u8Checksum = 0;
            byte u8Cpt = 0;
            UInt64 u64Checksum = 0;

            FstrRet = "";
            strRecordLine.Append('S');
            switch (FenumSrecType)
            {
                case SRECType.BlockHeader:
                    strRecordLine.Append('0');
                    break;
                case SRECType.Data:
                    strRecordLine.Append('3');
                    break;
                case SRECType.RecordCount:
                    strRecordLine.Append('5');
                    break;
                case SRECType.EndOfBlock:
                    strRecordLine.Append('7');
                    break;
                default:
                    return -1;
            }

            // The count byte covers the 4 address bytes, the data and the checksum, but not
            // itself: 32 data bytes give 4 + 32 + 1 = 37 (0x25).
            u8ByteCount = (byte)(4 + Ftu8Data.Length + 1); //Count(1) + Addr(4) + Data(*) + chk(1)

            strRecordLine.Append(u8ByteCount.ToString("X2"));
            u64Checksum += u8ByteCount;

            strRecordLine.Append(Fu32Addr.ToString("X8"));
            u64Checksum += (Fu32Addr >> 24) & 0xFF;
            u64Checksum += (Fu32Addr >> 16) & 0xFF;
            u64Checksum += (Fu32Addr >> 8) & 0xFF;
            u64Checksum += (Fu32Addr & 0xFF);

            for (u8Cpt = 0; u8Cpt < Ftu8Data.Length; u8Cpt++)
            {
                strRecordLine.Append(Ftu8Data[u8Cpt].ToString("X2"));
                u64Checksum += Ftu8Data[u8Cpt];
            }

            // One's complement of the low byte of the sum of the count, address and data bytes.
            // For one data byte 0x12 at 0x10000000, the sum is 6 + 0x10 + 0x12 = 0x28, the
            // checksum is 0xD7 and the line is S3061000000012D7. An empty header gives
            // S00500000000FA.
            u8Checksum = (byte)~(u64Checksum & 0xFF);
            strRecordLine.Append(u8Checksum.ToString("X2"));

            FstrRet = strRecordLine.ToString();

            return 0;
        }


        /// <summary>
        /// Writes Ftu8Buffer as S3 records of at most 32 bytes from u32AddressStart, framed by an
        /// S0 header and an S7 end record at address 0, and leaves out runs of 0xFF. Returns -1 for
        /// an empty buffer or a formatting failure, otherwise 0 once all lines are written.
        /// </summary>
        static int s32CreateS19(string FstrDstFile, ulong u32AddressStart, byte[] Ftu8Buffer)
        {
            ulong u64Cpt = 0;
            string strRet = "";
            byte[] tu8Tmp;

            bool blEof = false;
            bool blRun = false;

            // u8Step 0: Process all data
            // u8Step 1: Write one line
            // u8Step 2: Skip line with 0xFF of filled.
            byte u8Step = 0;
            byte u8Cpt;

            UInt64 u64ByteToWrite = 0;

            UInt64 u8checkbyte = 0;

            List<string> lstData = new List<string>();

            if (Ftu8Buffer.Length == 0)
            {
                return -1;
            }

            tu8Tmp = new byte[0];
            if (s32WriteLineS19(SRECType.BlockHeader, 0, tu8Tmp, out strRet) != 0)
            {
                return -1;
            }
            lstData.Add(strRet);

            do
            {
                // Step 0 ANDs the next chunk of up to 32 bytes. A result other than 0xFF means
                // some byte differs, and step 1 writes the whole chunk, 0xFF bytes included. An
                // all-0xFF chunk is skipped, then step 2 skips single 0xFF bytes up to the next
                // data, so the following record may start at an unaligned offset.
                switch (u8Step)
                {
                    case 0:
                        {
                            u64ByteToWrite = 0;
                            u8checkbyte = 0xFF;
                            for (u64ByteToWrite = 0; u64ByteToWrite < u32BytePerLine && u64Cpt + u64ByteToWrite < (ulong)Ftu8Buffer.Length; u64ByteToWrite++)
                            {
                                u8checkbyte &= Ftu8Buffer[u64Cpt + u64ByteToWrite];
                            }

                            if (u8checkbyte != 0xFF)
                            {
                                u8Step = 1;
                            }
                            else // We continue to next full line to write.
                            {
                                u64Cpt += u64ByteToWrite;
                                u8Step = 2;
                            }
                            break;
                        }
                    case 1: // Write normal line of data
                        {
                            tu8Tmp = new byte[u64ByteToWrite];
                            for (u8Cpt = 0; u8Cpt < u64ByteToWrite; u8Cpt++)
                            {
                                tu8Tmp[u8Cpt] = Ftu8Buffer[u64Cpt + u8Cpt];
                            }

                            if (s32WriteLineS19(SRECType.Data, (u32AddressStart + u64Cpt), tu8Tmp, out strRet) != 0)
                            {
                                return -1;
                            }
                            lstData.Add(strRet);

                            u64Cpt += u64ByteToWrite;

                            // Only the buffer's end can produce a chunk shorter than 32, so
                            // writing one ends the loop. When the length is a multiple of 32, step
                            // 0 finds zero bytes, the AND stays 0xFF, and step 2 ends the loop.
                            // Example: 70 bytes with data at 0-31, 0xFF at 32-65 and data at 66-69
                            // give records at offsets 0 and 66 only.
                            if (u64ByteToWrite != u32BytePerLine)
                            {
                                blEof = true;
                            }
                            else
                            {
                                u8Step = 0;
                            }

                            break;
                        }
                    case 2:
                        {
                            blRun = false;
                            while ((u64Cpt < (ulong)Ftu8Buffer.Length) && (!blRun))
                            {
                                if (Ftu8Buffer[u64Cpt] == 0xFF)
                                {
                                    u64Cpt += 1;
                                }
                                else
                                {
                                    blRun = true;
                                }
                            }

                            if (blRun)
                            {
                                u8Step = 0;
                            }
                            else
                            {
                                // The rest of the buffer was all 0xFF, so no further records are
                                // written.
                                blEof = true;
                            }
                            break;
                        }
                    default:
                        {
                            blEof = true;
                            break;
                        }
                }
            }
            while (!blEof);

            tu8Tmp = new byte[0];
            if (s32WriteLineS19(SRECType.EndOfBlock, 0, tu8Tmp, out strRet) != 0)
            {
                return -1;
            }
            lstData.Add(strRet);

            // Lines are gathered before any output, so an earlier failure leaves no file, while an
            // existing file at this path is overwritten.
            File.WriteAllLines(FstrDstFile, lstData.ToArray());

            return 0;
        }
        #endregion




        /// <summary>
        /// Parses text starting with a lowercase "0x" as hexadecimal and anything else as decimal,
        /// returning -1 on any parse error. Negative decimals come back negative, and hex values of
        /// 0x80000000 and above become negative ints. Callers that require 0 or more therefore
        /// reject all of these.
        /// </summary>
        static int s32ConvertNumber(string FstrNbr)
        {
            int s32Ret = 0;

            if (FstrNbr.StartsWith("0x"))
            {
                try
                {
                    s32Ret = int.Parse(FstrNbr.Substring(2), System.Globalization.NumberStyles.HexNumber);
                }
                catch
                {
                    s32Ret = -1;
                }
            }
            else
            {
                try
                {
                    s32Ret = int.Parse(FstrNbr);
                }
                catch
                {
                    s32Ret = -1;
                }
            }

            return s32Ret;
        }

        static void vTALRIRIXHeader()
        {
            Version tmpVer;
            Assembly ent;
            AssemblyName asmName;

            Console.WriteLine("----------------------------------------------------");
            Console.WriteLine("TALRIRIX Image FAT Generator Tool (c) 2012");
            Console.WriteLine("----------------------------------------------------");

            ent = Assembly.GetEntryAssembly();
            asmName = ent.GetName();
            tmpVer = asmName.Version;
            Console.WriteLine("Version " + tmpVer.ToString());

            tmpVer = Environment.Version;
            Console.WriteLine(".NET " + tmpVer.ToString());

            Console.WriteLine("----------------------------------------------------");
        }

        static void vHelpMenu()
        {
            Console.WriteLine("Usage: " + Path.GetFileName(Assembly.GetExecutingAssembly().Location) + " NAME FSPATH");
            Console.WriteLine("   or: " + Path.GetFileName(Assembly.GetExecutingAssembly().Location) + " NAME FSPATH [targetaddr]");
            Console.WriteLine("   or: " + Path.GetFileName(Assembly.GetExecutingAssembly().Location) + " NAME FSPATH [imgsize] [sectornumber] [targetaddr]");
            Console.WriteLine("Generate a FAT filesystem image of FSPATH and a target downloadable file (MHX)");
            Console.WriteLine("");
            Console.WriteLine("  NAME          output image name");
            Console.WriteLine("  FSPATH        path to the filesystem directory");
            Console.WriteLine("  imgsize       filesystem image size in bytes (Auto calculated by default)");
            Console.WriteLine("  sectornumber  number of sector (512 bytes) per cluster (4 by default)");
            Console.WriteLine("  targetaddr    MHX target download address (0x00000000 by default)");
            Console.WriteLine("");
            Console.WriteLine("Example: " + Path.GetFileName(Assembly.GetExecutingAssembly().Location) + " img.bin c:\\fsdir 20971520 4 0x10000000");
            Console.WriteLine("");
        }        

        /// <summary>
        /// Browse the filesystem item recursively and calculate the total size
        /// </summary>
        /// <param name="FobjParent">First parent</param>
        /// <param name="FstrPath">The starting path</param>
        /// <param name="Fu32Alloc">Disk allocation unit</param>
        static void vBrowseDir(clFileSystemItem FobjParent, string FstrPath, UInt32 Fu32Alloc)
        {
            // Subdirectories are added and recursed into before files, so each folder's children
            // list its directories first and s32BrowseModel creates them in that order. vAddChild
            // may store a shortened 8.3 name, while the full host path is kept for reading.
            DirectoryInfo tmpDir = new DirectoryInfo(FstrPath);
            FileInfo[] files = tmpDir.GetFiles();
            DirectoryInfo[] dirs = tmpDir.GetDirectories();
            clFileSystemItem objFsItem;

            foreach (DirectoryInfo tmpDirItem in dirs)
            {
                objFsItem = FobjParent.vAddChild(tmpDirItem.Name,tmpDirItem.FullName, enumFileType.enumDirectory);
                clFileSystemItem.u32ChildTotalSize += Fu32Alloc*8; // On compte 8 cluster pour un dossier (directory)
                vBrowseDir(objFsItem, tmpDirItem.FullName, Fu32Alloc);
            }            

            foreach(FileInfo tmpFileItem in files)
            {   
                FobjParent.vAddChild(tmpFileItem.Name,tmpFileItem.FullName, enumFileType.enumFile);

                // Each file adds its size rounded up to whole allocation units. With 2048-byte
                // clusters, a 5000-byte file adds 4096, then 2048 for the remainder, so 6144 in
                // all; an empty file adds nothing. The counter is static and only ever grows, so
                // Main zeroes it before the walk.
                clFileSystemItem.u32ChildTotalSize += (UInt32)((tmpFileItem.Length / Fu32Alloc) * Fu32Alloc);
                if (tmpFileItem.Length % Fu32Alloc > 0)
                {
                    clFileSystemItem.u32ChildTotalSize += Fu32Alloc;
                }
            }
        }



        /// <summary>
        /// Copies the tree into the mounted volume depth first. Each file is read from its host
        /// path and written with one f_write under its FAT path, and each directory is created and
        /// then filled. FstrCurrentPath is "" at the root and grows by the name plus a backslash at
        /// each level. Only the open, write and close results decide the -1 return.
        /// </summary>
        static int s32BrowseModel(clFileSystemItem FobjModel, string FstrCurrentPath)
        {
            byte[] tu8FileData = null;
            int s32ErrorCode = 0;
            UInt32 u32BytesWritten = 0;
            
            foreach (clFileSystemItem objChildItem in FobjModel.objChilds)
            {
                if (objChildItem.enumType == enumFileType.enumFile)
                {
                    tu8FileData = File.ReadAllBytes(objChildItem.strFullPath);

                    // The native write reads directly from this array's address, so it stays
                    // pinned until the pin is freed on each exit path below.
                    GCHandle FileBufferPin = GCHandle.Alloc(tu8FileData, GCHandleType.Pinned);
                    IntPtr ptrFileData = FileBufferPin.AddrOfPinnedObject();

                    Console.WriteLine("[write] " + FstrCurrentPath + objChildItem.strName);

                    // Each open starts from a zeroed descriptor rather than the previous file's
                    // contents.
                    Array.Clear(tu8FileDesc, 0, tu8FileDesc.Length);
                    // The path uses the corrected model name, not the host name, and is relative
                    // to the volume root.
                    s32ErrorCode = libfatfs.f_open(ptrFileDesc, FstrCurrentPath + objChildItem.strName, 0x6);
                    if (s32ErrorCode != 0)
                    {
                        Console.WriteLine("Open error :" + s32ErrorCode.ToString());
                        FileBufferPin.Free();
                        return -1;
                    }

                    s32ErrorCode = libfatfs.f_write(ptrFileDesc, ptrFileData, (UInt32)tu8FileData.Length, ref u32BytesWritten);
                    if (s32ErrorCode != 0)
                    {
                        Console.WriteLine("Write error :" + s32ErrorCode.ToString());
                        FileBufferPin.Free();
                        return -1;
                    }

                    s32ErrorCode = libfatfs.f_close(ptrFileDesc);

                    if (s32ErrorCode != 0) // Probleme ecriture des données
                    {
                        Console.WriteLine("Close error :" + s32ErrorCode.ToString());
                        FileBufferPin.Free();
                        return -1;
                    }
                    FileBufferPin.Free();
                }
                else if (objChildItem.enumType == enumFileType.enumDirectory)
                {
                    libfatfs.f_mkdir(FstrCurrentPath + objChildItem.strName);
                    Console.WriteLine("[mkdir] " + FstrCurrentPath + objChildItem.strName);

                    s32ErrorCode = s32BrowseModel(objChildItem, FstrCurrentPath + objChildItem.strName + "\\");

                    if (s32ErrorCode != 0)
                    {
                        return -1;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Formats an in-memory FAT volume of Fu32ImgSize bytes, fills it from the model and saves
        /// the raw image to FstrImgName. The order matters: the RAM buffer is handed over, drive 0
        /// is mounted with the 600-byte info block, f_mkfs formats it with the cluster size in
        /// bytes, and only then are files written. Each failure frees all three pins and returns
        /// -1; tu8ImgBuffer stays assigned either way.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
        static int s32CreateImg(clFileSystemItem FobjModel, string FstrImgName, UInt32 Fu32ImgSize, UInt32 Fu32ClusterSize)
        {
            tu8ImgBuffer = new byte[Fu32ImgSize];
            byte[] tu8FsInfo = new byte[600];
            int s32ErrorCode = 0;

            // Later native calls use these buffers, not only the call they are passed to, so all
            // three stay pinned until the method ends.
            GCHandle ImgBufferPin = GCHandle.Alloc(tu8ImgBuffer, GCHandleType.Pinned);
            IntPtr ptrImgBuffer = ImgBufferPin.AddrOfPinnedObject();

            GCHandle FsInfoPin = GCHandle.Alloc(tu8FsInfo, GCHandleType.Pinned);
            IntPtr ptrFsInfo = FsInfoPin.AddrOfPinnedObject();

            GCHandle FileDescPin = GCHandle.Alloc(tu8FileDesc, GCHandleType.Pinned);
            ptrFileDesc = FileDescPin.AddrOfPinnedObject();

            s32ErrorCode = libfatfs.f_setrambuffer(ptrImgBuffer, (UInt64)tu8ImgBuffer.Length);
            if (s32ErrorCode != 0)
            {
                ImgBufferPin.Free();
                FsInfoPin.Free();
                FileDescPin.Free();
                return -1;
            }

            s32ErrorCode = libfatfs.f_mount(0, ptrFsInfo);
            if (s32ErrorCode != 0)
            {
                ImgBufferPin.Free();
                FsInfoPin.Free();
                FileDescPin.Free();
                return -1;
            }

            s32ErrorCode = libfatfs.f_mkfs(0, 1, Fu32ClusterSize);
            if (s32ErrorCode != 0)
            {
                ImgBufferPin.Free();
                FsInfoPin.Free();
                FileDescPin.Free();
                return -1;
            }

            s32ErrorCode = s32BrowseModel(FobjModel, "");
            if (s32ErrorCode != 0)
            {
                ImgBufferPin.Free();
                FsInfoPin.Free();
                FileDescPin.Free();
                return -1;
            }

            // Saves the whole buffer that libfatfs filled through the pinned pointer, unused space
            // included.
            File.WriteAllBytes(FstrImgName, tu8ImgBuffer);

            ImgBufferPin.Free();
            FsInfoPin.Free();
            FileDescPin.Free();

            return 0;
        }

        static void Main(string[] args)
        {
            int s32Tmp = 0;
            UInt32 u32ImgSize = 0;
            UInt16 u16SectorsPerCluster = 0;
            UInt64 u64TargetAdress = 0;

            vTALRIRIXHeader();

            if ((args.Length != 5) && (args.Length != 3) && (args.Length != 2))
            {
                vHelpMenu();
                Environment.Exit(1);
            }

            if (args.Length == 5 || args.Length == 3 || args.Length == 2)
            {
                if (!Directory.Exists(args[1]))
                {
                    Console.WriteLine("Invalid Source Path");
                    Environment.Exit(1);
                }
            }

            // With five arguments, sectors per cluster must be a power of two from 1 to 128, and
            // the size a multiple of the cluster. With 4 sectors the cluster is 2048 bytes, and
            // 20971520 / 2048 = 10240 exactly. A size of 0 passes this check and falls through to
            // automatic sizing.
            if (args.Length == 5)
            {
                s32Tmp = s32ConvertNumber(args[2]);
                if (s32Tmp >= 0)
                {
                    u32ImgSize = (UInt32)s32Tmp;
                }
                else
                {
                    Console.WriteLine("Invalid Image Size Format.");
                    Environment.Exit(1);
                }
                s32Tmp = s32ConvertNumber(args[3]);
                if (s32Tmp >= 0)
                {
                    u16SectorsPerCluster = (UInt16)s32Tmp;
                }
                else
                {
                    Console.WriteLine("Invalid Sector Size Format.");
                    Environment.Exit(1);
                }

                if (u16SectorsPerCluster == 0)
                {
                    Console.WriteLine("Sector nb must be superior to 0");
                    Environment.Exit(1);
                }

                if (u16SectorsPerCluster > 128)
                {
                    Console.WriteLine("Sector nb must be less or equal to 128");
                    Environment.Exit(1);
                }

                if (IsPowerOfTwo(u16SectorsPerCluster) == false)
                {
                    Console.WriteLine("Sector nb must be a power of 2 : 1,2,4,16,32,64,128");
                    Environment.Exit(1);
                }

                if (u32ImgSize % (512 * u16SectorsPerCluster) != 0)
                {
                    Console.WriteLine("Image size must be a multiple of cluster size (* 512 * sector nb)");
                    Environment.Exit(1);
                }


                s32Tmp = s32ConvertNumber(args[4]);
                if (s32Tmp >= 0)
                {
                    // The address comes from a non-negative int, so it is always below 0x80000000.
                    u64TargetAdress = (UInt32)s32Tmp;
                }
                else
                {
                    Console.WriteLine("Invalid Adress target format");
                    Environment.Exit(1);
                }

            }
            else if (args.Length == 3)
            {
                s32Tmp = s32ConvertNumber(args[2]);
                if (s32Tmp >= 0)
                {
                    u64TargetAdress = (UInt32)s32Tmp;
                }
                else
                {
                    Console.WriteLine("Invalid Adress target format");
                    Environment.Exit(1);
                }

                u32ImgSize = 0;
                u16SectorsPerCluster = 4; // Default cluster size = 4 sectors (2 KiB)
            }
            else if (args.Length == 2)
            {
                u64TargetAdress = 0;
                u32ImgSize = 0; // Auto calculate
                u16SectorsPerCluster = 4; // Default cluster size = 4 sectors (2 KiB)
            }

            // The root's empty name makes its children's FAT paths start at the volume root. The
            // shared size counter is reset before the walk adds to it.
            clFileSystemItem objRootFs = new clFileSystemItem();
            objRootFs.strName = "";
            objRootFs.objParent = null;
            clFileSystemItem.u32ChildTotalSize = 0;


            try
            {
                
                vBrowseDir(objRootFs, args[1], (UInt32)(512*u16SectorsPerCluster));
                if (u32ImgSize == 0)
                {
                    u32ImgSize += 17408; //pour les informations de volume.
                    // Example: with 4-sector clusters and 204800 bytes of rounded content, 204800
                    // / 128 = 1600, so 17408 + 204800 + 1600 = 223808, which the floor then
                    // raises.
                    u32ImgSize += clFileSystemItem.u32ChildTotalSize + clFileSystemItem.u32ChildTotalSize / (UInt32)(32 * u16SectorsPerCluster);
                    // The automatic size is the volume information, the rounded total of files and
                    // directories, and room for two FATs of 4 bytes per cluster counted twice, so
                    // that it also covers the FAT32 reserved sectors and root cluster. The floor is
                    // 1024000 bytes.
                    if (u32ImgSize < 1024000) // Image minimum a prevoir
                    {
                        u32ImgSize = 1024000;
                    }
                }

                if (s32CreateImg(objRootFs, args[0], u32ImgSize, (UInt32)(512 * u16SectorsPerCluster)) == 0)
                {

                    Console.WriteLine("Creation image done !");
                    Console.WriteLine("Creation compressed image in progress");

                    byte[] tu8Compressed;
                    byte[] tu8SizeBytes;
                    byte[] tTotal;

                    // Compresses the full image buffer that s32CreateImg left in the static field.
                    tu8Compressed = SevenZipHelper.Compress(tu8ImgBuffer);
                    // Output names drop NAME's directory, so the .lzbin and .mhx files go to the
                    // current directory: out\img.bin gives img.lzbin there.
                    File.WriteAllBytes(Path.GetFileNameWithoutExtension(args[0]) + ".lzbin",tu8Compressed);

                    Console.WriteLine("Creation compressed Image done !");

                    // The compressed length comes first, most significant byte first: 74565 bytes
                    // (0x12345) give 00 01 23 45.
                    tu8SizeBytes = new byte[4];
                    tu8SizeBytes[0] = (byte)((tu8Compressed.Length >> 24) & 0xFF);
                    tu8SizeBytes[1] = (byte)((tu8Compressed.Length >> 16) & 0xFF);
                    tu8SizeBytes[2] = (byte)((tu8Compressed.Length >> 8) & 0xFF);
                    tu8SizeBytes[3] = (byte)(tu8Compressed.Length & 0xFF);

                    tTotal = Combine(tu8SizeBytes, tu8Compressed);

                    Console.WriteLine("Creation MHX file in progress");

                    // A failed MHX step only prints a message; Main then returns normally.
                    if (s32CreateS19(Path.GetFileNameWithoutExtension(args[0]) + ".mhx", u64TargetAdress, tTotal) == 0)
                    {
                        Console.WriteLine("Creation MHX file done !");
                    }
                    else
                    {
                        Console.WriteLine("MHX generating failed.");
                    }
                }
                else
                {
                    Console.WriteLine("Error when browsing FAT model !");
                    Environment.Exit(1);
                }
            }
            catch (Exception objException)
            {
                // Any exception from browsing, image creation, compression or file output ends
                // here with this message and its cause, and exit code 1.
                Console.WriteLine("Error when creating image ! " + objException.Message);
                Environment.Exit(1);
            }
        }
    }
}
