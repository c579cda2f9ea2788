namespace SyteNor.UI.Exam;

/// <summary>How a reviewed option is marked: in the key, chosen but wrong, or neither.</summary>
internal enum OptionVerdict { None, Key, Wrong }
