/*
 * Pairs a key with an action id and its display text.
 */
namespace MineTia.Core;

public readonly record struct KeyBinding(string Key, string ActionId, string Display);
