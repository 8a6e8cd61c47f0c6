/*
 * Nested lexical scope for compiled units. Each environment holds variables, system constants,
 * predefined functions and function-block templates, plus user functions and function blocks added
 * later, all keyed by lowercased name so that lookups ignore case. Single-name lookups search this
 * scope first, then walk the Parent chain, and return null when nothing matches. The GetAll
 * methods concatenate this scope with every ancestor without removing shadowed duplicates. Global
 * is the shared root holding the predefined inline functions and system constants.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DomainTemplates;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;

namespace Jalmenex.STLanguage.Domain;

public class ProgramEnvironment : Entity<string>
{
    readonly Dictionary<string, Variable> _variables;
    readonly Dictionary<string, FunctionBlockTemplate> _predefinedFunctionBlockTemplates = new();
    readonly Dictionary<string, SystemConstant> _constants;
    readonly IReadOnlyDictionary<string, IFunction> _predefinedFunctions;
    /// <summary>
    /// Thread-safe maps for units added and removed after construction; adding a name that is
    /// already present overwrites it.
    /// </summary>
    readonly ConcurrentDictionary<string, IFunction> _localScopeFunctions = new ();
    readonly ConcurrentDictionary<string, FunctionBlockTemplate> _localScopeFunctionBlocks = new();

    /// <summary>
    /// variables must not be null, while null function or constant lists become empty maps and a
    /// null source file becomes the empty string. Names that are duplicates when case is ignored
    /// throw ArgumentException.
    /// </summary>
    public ProgramEnvironment(
        IEnumerable<Variable> variables,
        ProgramEnvironment parent,
        IEnumerable<IFunction> predefinedFunctions = null,
        IEnumerable<SystemConstant> constants = null,
        string sourceFile = null)
    {
        _variables = variables.ToDictionary(item => item.Name.ToLowerInvariant());
        _predefinedFunctions = predefinedFunctions?.ToDictionary(item => item.Name.ToLowerInvariant()) 
                               ?? new Dictionary<string, IFunction>();
        _constants = constants?.ToDictionary(item => item.Name.ToLowerInvariant()) 
                     ?? new Dictionary<string, SystemConstant>();
        Parent = parent;
        SourceFileId = sourceFile ?? "";
    }

    public ProgramEnvironment(ProgramEnvironment parent)
    {
        _variables = new Dictionary<string, Variable>();
        _constants = new Dictionary<string, SystemConstant>();
        _predefinedFunctions = new Dictionary<string, IFunction>();
        Parent = parent;
        SourceFileId = "";
    }

    public ProgramEnvironment Parent { get; }
    public string SourceFileId { get; }
    /// <summary>
    /// Write-once flag: any set after a non-null value has been stored throws ArgumentException,
    /// even with the same value, while setting null leaves it settable.
    /// </summary>
    public bool? IsSystemCurrentUnit
    {
        get { return _isSystemCurrentUnit; }
        set
        {
            if (_isSystemCurrentUnit != null)
                throw new ArgumentException(nameof(_isSystemCurrentUnit));

            _isSystemCurrentUnit = value;
        }
    }

    public Variable GetVariable(string name)
    {
        var variableName = name.ToLowerInvariant();
        
        // A local variable shadows a parent one of the same name, and the lowercased name is
        // passed up so every level sees the same key.
        if (!_variables.TryGetValue(variableName, out var variable))
            variable = Parent?.GetVariable(variableName);

        return variable;
    }

    public SystemConstant GetConstant(string name)
    {
        var constantName = name.ToLowerInvariant();
        
        if (!_constants.TryGetValue(constantName, out var constant))
            constant = Parent?.GetConstant(constantName);

        return constant;
    }

    public IEnumerable<IVariable> GetAllVariables()
    {
        var allVariables = _variables.Values;

        // Local values come first, then each ancestor's, so a shadowed name appears once per
        // level.
        return Parent == null ? allVariables : allVariables.Concat(Parent.GetAllVariables());
    }

    public IEnumerable<SystemConstant> GetAllConstants()
    {
        var allConstants = _constants.Values;

        return Parent == null ? allConstants : allConstants.Concat(Parent.GetAllConstants());
    }

    public IEnumerable<IFunction> GetAllFunctions()
    {
        var allFunctions = _localScopeFunctions.Values.Concat(_predefinedFunctions.Values);

        return Parent == null ? allFunctions : allFunctions.Concat(Parent.GetAllFunctions());
    }

    public IEnumerable<FunctionBlockTemplate> GetAllFunctionBlockTemplates()
    {
        var allFunctionBlocks = _localScopeFunctionBlocks.Values.Concat(_predefinedFunctionBlockTemplates.Values);
        
        return Parent == null ? allFunctionBlocks : allFunctionBlocks.Concat(Parent.GetAllFunctionBlockTemplates());
    }

    public IFunction GetFunction(string name)
    {
        var functionName = name.ToLowerInvariant();
        
        // Within one scope a predefined function wins over a local function of the same name,
        // although GetAllFunctions lists local functions first.
        if (!_predefinedFunctions.TryGetValue(functionName, out var function) 
            && !_localScopeFunctions.TryGetValue(functionName, out function))
        {
            function = Parent?.GetFunction(functionName);
        }

        return function;
    }

    public FunctionBlockTemplate GetFunctionBlockTemplate(string name)
    {
        var functionBlockName = name.ToLowerInvariant();
        
        if (!_predefinedFunctionBlockTemplates.TryGetValue(functionBlockName, out var functionBlockTemplate) 
            && !_localScopeFunctionBlocks.TryGetValue(functionBlockName, out functionBlockTemplate))
        {
            functionBlockTemplate = Parent?.GetFunctionBlockTemplate(functionBlockName);
        }

        return functionBlockTemplate;
    }

    public void AddFunctionToScope(IFunction function)
    {
        _localScopeFunctions[function.Name.ToLowerInvariant()] = function;
    }

    public void AddFunctionBlockToScope(FunctionBlockTemplate functionBlock)
    {
        _localScopeFunctionBlocks[functionBlock.Name.ToLowerInvariant()] = functionBlock;
    }

    /// <summary>
    /// Removes the name from both the local function map and the function-block map of this scope
    /// only; absent names and predefined units are left alone.
    /// </summary>
    public void RemoveUnitFromScope(string name)
    {
        _localScopeFunctions.TryRemove(name.ToLowerInvariant(), out _);
        _localScopeFunctionBlocks.TryRemove(name.ToLowerInvariant(), out _);
    }

    /// <summary>
    /// Replaces the predefined templates. Because Add is used, two templates whose names match when
    /// case is ignored throw ArgumentException after the map has already been cleared and partly
    /// refilled.
    /// </summary>
    public void InitialisePredefinedFunctionBlocks(IEnumerable<FunctionBlockTemplate> predefinedFunctionBlockTemplates)
    {
        _predefinedFunctionBlockTemplates.Clear();
        
        foreach (var predefinedFunctionBlockTemplate in predefinedFunctionBlockTemplates)
        {
            _predefinedFunctionBlockTemplates.Add(predefinedFunctionBlockTemplate.Name.ToLowerInvariant(),
                predefinedFunctionBlockTemplate);
        }
    }

    static ProgramEnvironment CreateGlobalEnvironment()
    {
        return new ProgramEnvironment(
            Enumerable.Empty<Variable>(), 
            null, 
            PredefinedInlineFunctionsManager.PredefinedFunctions,
            SystemConstantManager.SystemConstants
            );
    }

    /// <summary>
    /// Created once on first use of the type and shared by every caller; its null Parent ends any
    /// lookup chain that reaches it.
    /// </summary>
    public static ProgramEnvironment Global { get; } = CreateGlobalEnvironment();

    /// <summary>
    /// The identity attribute is the source file id, which is empty for environments built without
    /// one.
    /// </summary>
    protected override string GetUniqueAttribute() => SourceFileId;

    /// <summary>
    /// Clears only this scope's variables and user functions and function blocks; constants,
    /// predefined entries, IsSystemCurrentUnit and the parent are untouched.
    /// </summary>
    public void RemoveAllUserUnits()
    {
        _variables.Clear();
        _localScopeFunctions.Clear();
        _localScopeFunctionBlocks.Clear();
    }
    
    private bool? _isSystemCurrentUnit;
}
