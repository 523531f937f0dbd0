/*
 * Gives ushort codes to the file-copy and file-move progress animations.
 */
namespace ALNEVEX.Cli;

internal enum ShellProgressAnimation : ushort
{
    FileCopy = 161,
    FileMove = 160
}
