/*
 * Keeps compiled units in memory, keyed by source file id, and answers queries about them and
 * about the functions and function blocks they use. Store compares the unit names invoked by the
 * new and previous versions of a unit and appends a UnitInvocationsChanged event only when that
 * set differs. Dependency lookups follow function invocation symbols and variable declarations
 * whose type names a stored unit, matching names without regard to letter case.
 */
using Jalmenex.STLanguage.Application;
using Jalmenex.STLanguage.Domain.Analyzers;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

namespace Jalmenex.STLanguage.Infrastructure.Adapters.Compilation;

public class CompilationUnitsRepository : IUnitRepository, IUnitCollection
{
    /// <summary>
    /// Keyed by SourceFileId; storing a unit with the same id replaces the previous one.
    /// </summary>
    private readonly Dictionary<string, CompilationUnit> _units;

    private readonly IEventStore _eventStore;

    public CompilationUnitsRepository(IEventStore eventStore)
    {
        _eventStore = eventStore;
        _units = new Dictionary<string, CompilationUnit>();
    }

    public IEnumerable<CompilationUnit> LoadAllUserUnits()
    {
        return _units.Values.Where(item => !item.IsSystem).ToArray();
    }

    public IEnumerable<CompilationUnit> LoadAll()
    {
        // Returns the dictionary's live value collection, unlike LoadAllUserUnits which
        // materializes an array.
        return _units.Values;
    }

    public void Store(CompilationUnit unit)
    {
        // Invoked names are computed before the new unit replaces the old one, so function block
        // types are resolved against the units already stored.
        var newNames = unit
            .Symbols
            .Select(GetInvokedUnitName)
            .Where(item => item != null)
            .ToArray();
        
        var oldUnit = _units.TryGetValue(unit.SourceFileId, out var result) ? result : null;
        
        // The change check must run before the dictionary is overwritten, because it reads the old
        // unit's symbols; a unit stored for the first time never raises the event.
        var invocationsChanged = HasInvocationsChanged(oldUnit, newNames);
        _units[unit.SourceFileId] = unit;
        if (invocationsChanged) {
            _eventStore.AppendEventToStream(unit, new UnitInvocationsChanged(unit.SourceFileId, newNames));
        }
    }

    public void Clear()
    {
        _units.Clear();
    }

    public CompilationUnit? LoadBySourceFileId(string sourceFileId)
    {
        return _units.TryGetValue(sourceFileId, out var unit) ? unit : null;
    }

    public CompilationUnit? RemoveBySourceFileId(string sourceFileId)
    {
        if (_units.TryGetValue(sourceFileId, out var unit))
        {
            _units.Remove(sourceFileId);
            return unit;
        }

        return null;
    }

    public IEnumerable<CompilationUnit> LoadByName(string name)
    {
        return GetUnitsByName(name);
    }

    public IEnumerable<CompilationUnit> LoadFunctionUsages(string functionName)
    {
        // A unit is returned if any of its function invocation symbols calls the given name,
        // ignoring case.
        return _units.Values
            .Where(unit => unit.Symbols
                .OfType<FunctionInvocationSymbol>()
                .Any(item => string.Equals(item.Function.Name, functionName, StringComparison.OrdinalIgnoreCase))
            );
    }

    public IEnumerable<CompilationUnit> LoadFunctionBlockUsages(string functionBlockName)
    {
        return _units.Values
            .Where(unit => unit.Symbols
                .OfType<VariableDeclarationSymbol>()
                .Any(symbol => string.Equals(symbol.VariableType.Name, functionBlockName,
                    StringComparison.OrdinalIgnoreCase))
            );
    }

    public IEnumerable<CompilationUnit> LoadNestedInvokedUnits(string ownerSourceFileId)
    {
        var symbols = _units.Values.SelectMany(item => item.Symbols)
            .ToArray();
        
        var childFunctions = symbols.OfType<FunctionInvocationSymbol>()
            .Where(item => item.ParentSourceFileId == ownerSourceFileId)
            .Select(item => item.Function.Name.ToLowerInvariant());
        // Only symbols whose exact type is VariableDeclarationSymbol count, so derived declaration
        // symbols are skipped, and the declared type must match the name of a stored unit to be
        // treated as a function block instance.
        var childFunctionBlocks = symbols.OfType<VariableDeclarationSymbol>()
            .Where(symbol => symbol.GetType() == typeof(VariableDeclarationSymbol)
                             && GetUnitsByName(symbol.VariableType.Name).Any())
            .Where(item => item.ParentSourceFileId == ownerSourceFileId)
            .Select(item => item.VariableType.Name.ToLowerInvariant());

        // Names are lower-cased so the set match against unit names ignores letter case; the
        // result is every unit whose name matches any child name.
        var allChildren = childFunctions.Concat(childFunctionBlocks).ToHashSet();
        return _units.Values.Where(item => allChildren.Contains(item.Name.ToLowerInvariant()));
    }
    
    public IEnumerable<string> LoadAllUnitNames()
    {
        return _units.Values
            .Where(item => item.Symbols.Any(symbol => 
                symbol is FunctionDeclarationSymbol or FunctionBlockDeclarationSymbol))
            .Select(item => item.Name);
    }

    public bool Contains(string sourceFileId)
    {
        return _units.ContainsKey(sourceFileId);
    }

    public IEnumerable<ISymbol> GetFunctionInvocationSymbolsByName(string name)
    {
        return _units.Values.SelectMany(u => u.Symbols)
            .OfType<FunctionInvocationSymbol>()
            .Where(i => i.Function.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public IEnumerable<ISymbol> GetFunctionBlockDeclarationSymbolsByTemplateName(string typeName)
    {
        var symbols = _units.Values.SelectMany(u => u.Symbols)
            .ToArray();

        var declarationSymbols = symbols.OfType<VariableDeclarationSymbol>()
            .Where(s => string.Equals(s.VariableType.Name, typeName, StringComparison.OrdinalIgnoreCase));

        var instanceTypeSymbols = symbols.OfType<FunctionBlockInstanceTypeSymbol>();

        // An instance type symbol is returned only when a declaration of the same type sits on the
        // same line and declares a valid identifier.
        return instanceTypeSymbols
            .Where(ts => string.Equals(ts.Type, typeName, StringComparison.OrdinalIgnoreCase) && declarationSymbols.Any(item => item.Line == ts.Line && AnalizerHelper.IsIdentifierValid(item.VariableName)));
    }

    public IEnumerable<CompilationUnit> LoadAllValidUnitsWithDependencies()
    {
        // Runs a breadth-first walk per user unit over its nested invoked units; if the walk
        // reaches a non-system unit with errors, that root contributes nothing, and Distinct
        // removes units shared by several roots.
        return _units.Values.Where(item => !item.IsSystem)
            .SelectMany(unit =>
            {
                var units = new List<CompilationUnit>();
                var queue = new Queue<CompilationUnit>();
                queue.Enqueue(unit);

                while (queue.Count > 0)
                {
                    var item = queue.Dequeue();
                    
                    // System units are kept even when they have errors.
                    if (!item.IsSystem && item.Errors.Any()) return [];
                    
                    // The list check stops cycles between units from looping forever.
                    if (!units.Contains(item))
                    {
                        units.Add(item);
                        foreach (var nested in LoadNestedInvokedUnits(item.SourceFileId))
                        {
                            if (units.Contains(nested) == false) queue.Enqueue(nested);
                        }
                    }
                }

                return units;
            })
            .Distinct();
    }

    public IEnumerable<CompilationUnit> LoadAllFunctions() 
        => _units.Values.Where(item => item.Type == UnitType.Function);

    /// <summary>
    /// Yields null when no unit has this id, so callers have to check for it.
    /// </summary>
    public FunctionBlockTemplate LoadFunctionBlockBySourceFileId(string sourceFileId) 
        => _units.TryGetValue(sourceFileId, out var unit) 
            ? unit.Environment.GetFunctionBlockTemplate(unit.Name) 
            : null!;

    public bool ContainsSystemUnitBySourceFileId(string sourceFileId) 
        => _units.TryGetValue(sourceFileId, out var unit) && unit.IsSystem;

    public bool ContainsSystemUnitByName(string name) 
        => GetUnitsByName(name).Any(item => item.IsSystem);
    
    public CompilationUnit? GetCompilationUnit(string sourceFileId)
    {
        return _units.TryGetValue(sourceFileId, out var unit) ? unit : null;
    }
    
    private IEnumerable<CompilationUnit> GetUnitsByName(string name)
    {
        // Uses invariant-culture case-insensitive comparison, while the usage queries above use
        // ordinal case-insensitive comparison.
        return _units.Values
            .Where(item => string.Equals(name, item.Name, StringComparison.InvariantCultureIgnoreCase));
    }

    private bool HasInvocationsChanged(CompilationUnit? oldUnit, IEnumerable<string> newUnitInvocations)
    {
        if (oldUnit == null) return false;

        var oldNames = oldUnit.Symbols
            .Select(GetInvokedUnitName)
            .Where(item => item != null)
            .ToHashSet(StringComparer.InvariantCultureIgnoreCase!)!;

        var newNames = newUnitInvocations.ToHashSet(StringComparer.InvariantCultureIgnoreCase!);
        // The symmetric difference keeps names found in only one of the two sets; e.g. old {Foo,
        // Bar} and new {foo, Baz} leave {Bar, Baz}, so a change is reported.
        oldNames.SymmetricExceptWith(newNames);

        return oldNames.Any();
    }

    private string? GetInvokedUnitName(ISymbol symbol)
    {
        // A variable declaration counts as an invocation only when a stored unit has the declared
        // type's name; other symbols yield null and are filtered out by the callers.
        return symbol switch
        {
            FunctionInvocationSymbol functionInvocationSymbol => functionInvocationSymbol.Function.Name,
            VariableDeclarationSymbol variableDeclarationSymbol => GetUnitsByName(variableDeclarationSymbol.VariableType.Name).Any() 
                ? variableDeclarationSymbol.VariableType.Name
                : null,
            _ => null
        };
    }
}
