/*
 * Declares an internal class with no members or behaviour.
 */
namespace Jalmenex.STLanguage.Domain;

internal class StandardFunctionBlockSpecification
{
}
