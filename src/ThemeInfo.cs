/*
 * Names one colour scheme of the window chrome: its saved id, the Strings key of its menu label,
 * and the five colours ThemeManager turns into the window's brush resources.
 */
using System.Windows.Media;

namespace nfo_viewer;

internal sealed record ThemeInfo(string Id, string StringKey,
    Color ChromeBg, Color CtrlText, Color CtrlBorder, Color InputBg, Color InputText);
