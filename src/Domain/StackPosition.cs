/*
 * Value record of an object name and a position, compared by both.
 */
namespace Jalmenex.STLanguage.Domain;

public readonly record struct StackPosition(string ObjectName, int Position);
