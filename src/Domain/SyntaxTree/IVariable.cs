/*
 * A variable is a name paired with an StType.
 */
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree;

public interface IVariable
{
    string Name { get; }

    StType Type { get; }
}
