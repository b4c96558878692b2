/*
 * Enum distinguishing Folder nodes from File nodes in the SDCard namespace.
 */
namespace WPFLibrary.SDCard
{
    public enum NodeTypes { Folder, File };
}
