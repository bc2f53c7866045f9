/*
 * Carries a dialog request: a folder or file choice, the starting path and an extension filter.
 */
namespace MinoTo.Core;

public sealed record PathDialogRequest(bool Folder, string CurrentPath, string Filter);
