/*
 * The small enums the run and the rich text share: what a click on an option did, how far an item
 * is answered, which items a review pass walks, and the style of a run of text.
 */
namespace SyteNor.Core;

/// <summary>What ToggleOption or ToggleRegion did with a click.</summary>
public enum OptionResult { Locked, Unchanged, Changed, TooMany }

/// <summary>How far an item is answered.</summary>
public enum ItemState { Unanswered, Incomplete, Complete }

/// <summary>Which items a review pass walks.</summary>
public enum ReviewFilter { All, Incomplete, Marked }

public enum RunStyle { Plain, Bold, Code }
