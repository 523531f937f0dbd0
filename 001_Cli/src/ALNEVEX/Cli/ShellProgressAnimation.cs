namespace ALNEVEX.Cli;

/// <summary>
/// Values are passed as a ushort resource id for the shell progress animation.
/// </summary>
internal enum ShellProgressAnimation : ushort
{
    FileCopy = 160,
    FileMove = 161
}
