using System;
using System.IO;

namespace TortaTec.PEToolkit
{
	internal class ImageUtilities
	{
		private const ushort IMAGE_FILE_MACHINE_I386 = 0x14c;
		private const ushort PE32_MAGIC = 0x10b;
		private const int CLI_HEADER_DIRECTORY = 14;
		private const uint COMIMAGE_FLAGS_ILONLY = 0x1;
		private const uint COMIMAGE_FLAGS_32BITREQUIRED = 0x2;
		private const uint COMIMAGE_FLAGS_32BITPREFERRED = 0x20000;

		private ImageUtilities()
		{
		}

		/// <summary>
		/// True when the image must run in a 32-bit process: an x86 build (32BITREQUIRED without
		/// 32BITPREFERRED), or mixed code for I386. AnyCPU and 64-bit images give false.
		/// </summary>
		public static bool Is32Bit(string path)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				Stream stream = reader.BaseStream;
				stream.Position = 0x3c;
				stream.Position = reader.ReadInt32();
				if (reader.ReadUInt32() != 0x00004550)
					throw new BadImageFormatException("Not a PE image", path);

				// COFF header, then the optional header.
				ushort machine = reader.ReadUInt16();
				ushort sectionCount = reader.ReadUInt16();
				stream.Position += 12;
				ushort optionalHeaderSize = reader.ReadUInt16();
				stream.Position += 2;
				long optionalHeader = stream.Position;
				if (reader.ReadUInt16() != PE32_MAGIC)
					return false;

				stream.Position = optionalHeader + 96 + CLI_HEADER_DIRECTORY * 8;
				uint cliHeaderRva = reader.ReadUInt32();
				if (cliHeaderRva == 0)
					throw new BadImageFormatException("Not a .NET image", path);

				stream.Position = optionalHeader + optionalHeaderSize;
				for (int section = 0; section < sectionCount; section ++)
				{
					stream.Position += 8;
					uint virtualSize = reader.ReadUInt32();
					uint virtualAddress = reader.ReadUInt32();
					uint rawSize = reader.ReadUInt32();
					uint rawPointer = reader.ReadUInt32();
					stream.Position += 16;
					if (cliHeaderRva < virtualAddress || cliHeaderRva >= virtualAddress + Math.Max(virtualSize, rawSize))
						continue;

					// The CLI header's flags follow its size, version and metadata directory.
					stream.Position = cliHeaderRva - virtualAddress + rawPointer + 16;
					uint flags = reader.ReadUInt32();
					if ((flags & COMIMAGE_FLAGS_ILONLY) == 0)
						return machine == IMAGE_FILE_MACHINE_I386;
					return (flags & COMIMAGE_FLAGS_32BITREQUIRED) != 0 && (flags & COMIMAGE_FLAGS_32BITPREFERRED) == 0;
				}
				throw new BadImageFormatException("No section holds the CLI header", path);
			}
		}
	}
}
