/*
 * Immutable value record pairing a WPF Rect with two boolean flags, compared by value.
 */
using System.Windows;

namespace ZenvaTec.Controls;

public sealed record StageEdit(Rect Box, bool Resized, bool Free);
