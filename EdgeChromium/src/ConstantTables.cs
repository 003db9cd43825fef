using System;
using System.IO;
using System.Reflection;

internal class ConstantTables
{
	public static int GetInt(int index)
	{
		return ConstantStore.Instance.Ints[index];
	}

	public static long GetLong(int index)
	{
		return ConstantStore.Instance.Longs[index];
	}

	public static float GetFloat(int index)
	{
		return ConstantStore.Instance.Floats[index];
	}

	public static double GetDouble(int index)
	{
		return ConstantStore.Instance.Doubles[index];
	}

	public static Array LoadArray(byte[] data)
	{
		using (Stream stream = u.fc(new MemoryStream(data)))
		{
			return ConstantStore.ReadArray(stream);
		}
	}

	public static string GetResourceName()
	{
		char[] chars = "\u001F8>:".ToCharArray();
		int index = chars.Length;
		while (--index >= 0)
		{
			chars[index] = (char)(chars[index] ^ 121);
		}
		return new string(chars);
	}

	public ConstantTables()
	{
	}

	private sealed class ConstantStore
	{
		private static readonly NameProvider resourceNameProvider;

		public static readonly ConstantStore Instance;

		internal int[] Ints;

		internal long[] Longs;

		internal float[] Floats;

		internal double[] Doubles;

		static ConstantStore()
		{
			resourceNameProvider = new NameProvider(GetResourceName);
			Instance = new ConstantStore();
		}

		private ConstantStore()
		{
			Stream stream = u.fc(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameProvider.Invoke()));
			ReadTables(stream);
		}

		private void ReadTables(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);

			int count = reader.ReadInt32() ^ 1873576907;
			if (count > 0)
			{
				Ints = new int[count];
				while (--count >= 0)
				{
					Ints[count] = reader.ReadInt32() ^ 0x7355FD48;
				}
			}

			count = reader.ReadInt32() ^ 0x156DDD09;
			if (count > 0)
			{
				Longs = new long[count];
				while (--count >= 0)
				{
					Longs[count] = reader.ReadInt64() ^ 0x72C29717;
				}
			}

			count = reader.ReadInt32() ^ 0x542CDB64;
			if (count > 0)
			{
				Floats = new float[count];
				while (--count >= 0)
				{
					Floats[count] = reader.ReadSingle();
				}
			}

			count = reader.ReadInt32() ^ 266765;
			if (count > 0)
			{
				Doubles = new double[count];
				while (--count >= 0)
				{
					Doubles[count] = reader.ReadDouble();
				}
			}
		}

		internal static Array ReadArray(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			int length = reader.ReadInt32() ^ 1375711587;
			string typeName = reader.ReadString();
			byte kind = reader.ReadByte();
			if (kind == 1)
			{
				byte[] bytes = new byte[length];
				reader.Read(bytes, 0, length);
				return bytes;
			}
			if (kind == 2)
			{
				return reader.ReadChars(length);
			}
			Array array = Array.CreateInstance(Type.GetType(typeName, true), length);
			ReadElements(kind, array, length, reader);
			return array;
		}

		private static void ReadElements(byte kind, Array array, int length, BinaryReader reader)
		{
			for (int index = 0; index < length; index++)
			{
				object value;
				switch (kind)
				{
					case 3:
						value = reader.ReadBoolean();
						break;
					case 4:
						value = reader.ReadDouble();
						break;
					case 5:
						value = reader.ReadInt16();
						break;
					case 6:
						value = reader.ReadInt32();
						break;
					case 7:
						value = reader.ReadInt64();
						break;
					case 8:
						value = reader.ReadSByte();
						break;
					case 9:
						value = reader.ReadSingle();
						break;
					case 10:
						value = reader.ReadUInt16();
						break;
					case 11:
						value = reader.ReadUInt32();
						break;
					case 12:
						value = reader.ReadUInt64();
						break;
					case 13:
						value = reader.ReadDecimal();
						break;
					default:
						throw new InvalidOperationException();
				}
				array.SetValue(value, index);
			}
		}
	}

	private delegate string NameProvider();
}
