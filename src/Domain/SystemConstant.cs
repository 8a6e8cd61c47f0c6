/*
 * Base for named system constants; each subclass reports the language type of its value.
 */
using DomainTemplates;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain;

public abstract class SystemConstant : ValueObject<SystemConstant>
{
    protected SystemConstant(string name)
    {
        Name = name;
    }
    
    public string Name { get; }
    public abstract StType Type { get; }
}
