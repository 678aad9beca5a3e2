namespace lorriRo
{
  public partial class Utilities
  {
    /// <summary>
    /// How GetAbsolutePath treats the end of a path.
    /// </summary>
    public enum PathType
    {
      File,

      DirectoryIfNoExtension,

      DontAssumeFileOrDirectory,

      /// <summary>
      /// Ensures that the returned path ends in a directory spec slash.
      /// </summary>
      Directory,

      /// <summary>
      /// Useful to support absolute paths that can refer to a file, or a folder. The resultant 
      /// path will either end in a slash (Folder) or will end in a filename/extension.
      /// </summary>
      DirectoryOrParentIfHasExtension,

      /// <summary>
      /// Returns the directory part of a file path, ending in a directory spec slash.
      /// </summary>
      DirectoryOfFilePath,
    }

    public interface IBinSerializable
    {
      void BinSerialize(System.IO.BinaryWriter writer);

      void BinDeserialize(System.IO.BinaryReader reader);
    }
  }
}
