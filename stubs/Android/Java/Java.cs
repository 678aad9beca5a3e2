// Stand-in for the Java bindings of Mono.Android (Java.Lang, Java.IO, Java.Util, Java.Security,
// Java.Interop): only the names the program calls. There is no Java VM here: objects are plain
// .NET objects, and the handle of each is a number that GetObject<T> maps back to it.
using System.Collections.Concurrent;
using Android.Runtime;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		static long s_nextHandle = 1;
		static readonly ConcurrentDictionary<IntPtr, Object> s_objects = new ConcurrentDictionary<IntPtr, Object>();

		public Object()
		{
			Handle = new IntPtr(System.Threading.Interlocked.Increment(ref s_nextHandle));
			s_objects[Handle] = this;
		}

		public IntPtr Handle { get; }

		/// <summary>
		/// The transfer argument, which in Mono.Android says who owns the JNI reference, is ignored
		/// here. A handle not in the table, such as a disposed one, gives null.
		/// </summary>
		public static T GetObject<T>(IntPtr handle, JniHandleOwnership transfer) where T : class
		{
			return s_objects.TryGetValue(handle, out var o) ? o as T : null;
		}

		public void Dispose()
		{
			Dispose(true);
			s_objects.TryRemove(Handle, out _);
		}

		protected virtual void Dispose(bool disposing) { }
	}

	public class Throwable : System.Exception
	{
		public Throwable() { }
		public Throwable(string message) : base(message) { }
	}

	public class Exception : Throwable
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
	}

	public class RuntimeException : Exception
	{
		public RuntimeException() { }
		public RuntimeException(string message) : base(message) { }
		/// <summary>
		/// Only the cause's message is kept here, whereas Java keeps the cause itself for getCause.
		/// </summary>
		public RuntimeException(System.Exception cause) : base(cause?.Message) { }
	}

	public class IllegalArgumentException : RuntimeException
	{
		public IllegalArgumentException() { }
		public IllegalArgumentException(string message) : base(message) { }
	}

	public interface IIterable
	{
		Java.Util.IIterator Iterator();
	}
}

namespace Java.IO
{
	/// <summary>A path on this machine's disk.</summary>
	public class File : Java.Lang.Object
	{
		readonly string _path;

		public File(string path) { _path = path; }

		public string AbsolutePath => System.IO.Path.GetFullPath(_path);
		public string Path => _path;
		public bool Exists() => System.IO.File.Exists(_path) || System.IO.Directory.Exists(_path);
		public override string ToString() => _path;
	}

	public class IOException : Java.Lang.Exception
	{
		public IOException() { }
		public IOException(string message) : base(message) { }
	}

	public class FileNotFoundException : IOException
	{
		public FileNotFoundException(string message) : base(message) { }
	}

	/// <summary>An operating-system file descriptor; its number sits in the private
	/// field "descriptor", which callers set through the JNI member table.</summary>
	public sealed class FileDescriptor : Java.Lang.Object
	{
		static readonly Java.Interop.JniPeerMembers _members = new Java.Interop.JniPeerMembers("java/io/FileDescriptor", typeof(FileDescriptor));
#pragma warning disable CS0649
		int descriptor = -1;
#pragma warning restore CS0649

		public FileDescriptor() { }

		internal int Descriptor => descriptor;
	}

	public class FileOutputStream : Java.Lang.Object
	{
		readonly System.IO.Stream _stream;

		public FileOutputStream(FileDescriptor fd)
		{
			_stream = new System.IO.FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(new IntPtr(fd.Descriptor), false), System.IO.FileAccess.Write);
		}
		public FileOutputStream(string path) { _stream = System.IO.File.Create(path); }

		public void Write(byte[] buffer) => _stream.Write(buffer, 0, buffer.Length);
		public void Write(byte[] buffer, int offset, int count) => _stream.Write(buffer, offset, count);
		public void Flush() => _stream.Flush();
		/// <summary>
		/// Close only flushes here and leaves the stream open, unlike Java, whose close releases
		/// the file.
		/// </summary>
		public void Close() => _stream.Flush();
	}
}

namespace Java.Util
{
	public interface IIterator
	{
		bool HasNext { get; }
		Java.Lang.Object Next();
	}

	public sealed class UUID : Java.Lang.Object
	{
		readonly Guid _value;

		UUID(Guid value) { _value = value; }

		public static UUID FromString(string name) => new UUID(Guid.Parse(name));
		public override string ToString() => _value.ToString();
	}
}

namespace Java.Interop
{
	/// <summary>Field access on a Java peer: here the .NET field of the same name.</summary>
	public class JniPeerMembers
	{
		public JniPeerMembers(string jniPeerTypeName, Type managedPeerType)
		{
			InstanceFields = new JniInstanceFields(managedPeerType);
		}

		public JniInstanceFields InstanceFields { get; }

		public sealed class JniInstanceFields
		{
			readonly Type _type;

			internal JniInstanceFields(Type type) { _type = type; }

			public void SetValue(string encodedMember, object self, int value) => _Set(encodedMember, self, value);
			public void SetValue(string encodedMember, object self, bool value) => _Set(encodedMember, self, value);
			public void SetValue(string encodedMember, object self, object value) => _Set(encodedMember, self, value);

			void _Set(string encodedMember, object self, object value)
			{
				// An encoded member such as "descriptor.I" is cut at its first dot, so the
				// signature after it goes unchecked, whereas JNI matches it.
				string name = encodedMember.Split('.')[0];
				var field = _type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				if (field == null)
					throw new Java.Lang.IllegalArgumentException("no field " + name);
				field.SetValue(self, value);
			}
		}
	}
}

namespace Java.Security
{
	public interface IKey { }
	public interface IPublicKey : IKey { }

	public class GeneralSecurityException : Java.Lang.Exception
	{
		public GeneralSecurityException(string message) : base(message) { }
	}

	public class NoSuchAlgorithmException : GeneralSecurityException
	{
		public NoSuchAlgorithmException(string message) : base(message) { }
	}

	/// <summary>An RSA public key read from its X.509 SubjectPublicKeyInfo bytes.</summary>
	sealed class RsaPublicKey : Java.Lang.Object, IPublicKey
	{
		internal System.Security.Cryptography.RSA Rsa { get; }
		internal RsaPublicKey(byte[] encoded)
		{
			Rsa = System.Security.Cryptography.RSA.Create();
			Rsa.ImportSubjectPublicKeyInfo(encoded, out _);
		}
	}

	public class KeyFactory : Java.Lang.Object
	{
		KeyFactory() { }

		public static KeyFactory GetInstance(string algorithm)
		{
			if (!string.Equals(algorithm, "RSA", StringComparison.OrdinalIgnoreCase))
				throw new NoSuchAlgorithmException(algorithm);
			return new KeyFactory();
		}

		public IPublicKey GeneratePublic(Java.Security.Spec.IKeySpec keySpec)
		{
			// A key spec other than X509EncodedKeySpec throws InvalidCastException here, whereas
			// Java throws InvalidKeySpecException.
			return new RsaPublicKey(((Java.Security.Spec.X509EncodedKeySpec)keySpec).GetEncoded());
		}
	}

	/// <summary>Signature verification ("SHA1withRSA", "SHA256withRSA"): PKCS#1 v1.5.</summary>
	public class Signature : Java.Lang.Object
	{
		readonly System.Security.Cryptography.HashAlgorithmName _hash;
		RsaPublicKey _key;
		readonly System.IO.MemoryStream _data = new System.IO.MemoryStream();

		Signature(System.Security.Cryptography.HashAlgorithmName hash) { _hash = hash; }

		public static Signature GetInstance(string algorithm)
		{
			switch (algorithm.ToUpperInvariant())
			{
				case "SHA1WITHRSA": return new Signature(System.Security.Cryptography.HashAlgorithmName.SHA1);
				case "SHA256WITHRSA": return new Signature(System.Security.Cryptography.HashAlgorithmName.SHA256);
				default: throw new NoSuchAlgorithmException(algorithm);
			}
		}

		public void InitVerify(IPublicKey publicKey)
		{
			_key = (RsaPublicKey)publicKey;
			_data.SetLength(0);
		}

		public void Update(byte[] data) => _data.Write(data, 0, data.Length);

		public bool Verify(byte[] signature)
		{
			// Unlike Java, whose verify resets the object, the buffered data stays after Verify,
			// so later Update calls add to it until InitVerify clears it.
			return _key.Rsa.VerifyData(_data.ToArray(), signature, _hash, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
		}
	}
}

namespace Java.Security.Spec
{
	public interface IKeySpec { }

	public class X509EncodedKeySpec : Java.Lang.Object, IKeySpec
	{
		readonly byte[] _encoded;
		public X509EncodedKeySpec(byte[] encodedKey) { _encoded = encodedKey; }
		public byte[] GetEncoded() => _encoded;
	}
}
