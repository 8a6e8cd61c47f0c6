/*
 * Builds the context-menu code actions (rename, go to usage, go to definition) for the symbol
 * under the caret. CollectByCaretPosition loads the unit for the file, picks the symbol covering
 * the caret or selection, and passes it to Create together with the symbols of every unit the
 * repository returns. Create splits that pool into variables of the current file, all function
 * declarations and function invocations outside system units. It then dispatches on the symbol's
 * type to one builder per symbol kind. The builders share the name-and-type matchers and the
 * repository checks for system units, which decide whether rename and go-to-definition are
 * offered.
 */
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.SourceModel.CodeActions;

namespace Jalmenex.STLanguage.Application
{
    /// <summary>
    /// Has no state besides the repository, so every call reloads units and recomputes actions from
    /// scratch.
    /// </summary>
    public class CollectEditorContextMenuService : ICollectEditorContextMenuService
    {
        /// <summary>
        /// Serves two roles: it loads units and their symbols, and it tells whether a unit, by
        /// source file id or by name, is a system unit.
        /// </summary>
        private readonly IUnitRepository _unitRepository;

        public CollectEditorContextMenuService(IUnitRepository unitRepository)
        {
            _unitRepository = unitRepository;
        }

        /// <summary>
        /// Returns an empty sequence when the file has no loaded unit or no symbol covers the
        /// position. Otherwise it returns whatever the matching builder yields.
        /// </summary>
        public IEnumerable<CodeAction> CollectByCaretPosition(int offset, int selectionLength, string sourceFileId)
        {
            CompilationUnit unit = _unitRepository.LoadBySourceFileId(sourceFileId);
            if (unit is null) return Enumerable.Empty<CodeAction>();

            // When several symbols cover the offset and selection, the last one in the unit's
            // symbol order is chosen.
            ISymbol symbol = unit.Symbols.LastOrDefault(s => s.IsAtPosition(offset, selectionLength));
            if (symbol is null) return Enumerable.Empty<CodeAction>();

            // The pool of other symbols comes from all loaded units, so it also holds this unit's
            // symbols, including the chosen symbol itself.
            return Create(
                symbol: symbol,
                otherSymbols: _unitRepository.LoadAll().SelectMany(u => u.Symbols),
                sourceFile: unit.SourceFileId);
        }

        /// <summary>
        /// Метод для генерации действий для одного аргумента.
        /// </summary>
        /// <param name="symbol">символа, к которому составляются действия.</param>
        /// <param name="otherSymbols">остальные символы в заданном контексте.</param>
        /// <param name="sourceFile">файл источника для target.</param>
        /// <returns>набор действий для текущего символа.</returns>
        private IEnumerable<CodeAction> Create(ISymbol symbol, IEnumerable<ISymbol> otherSymbols, string sourceFile)
        {
            // Materialized once, because the pool is filtered several times below and also passed
            // on to the builders.
            ISymbol[] allSymbols = otherSymbols.ToArray();

            // Only variables from the caret's own file take part, so variable rename and
            // navigation never reach other files through this list.
            IEnumerable<IVariableSymbol> variables = allSymbols
                .Where(s => s.ParentSourceFileId == sourceFile)
                .OfType<IVariableSymbol>();

            // Declarations are kept from every unit, system ones included, so an invocation can
            // still find a system function's declaration.
            FunctionDeclarationSymbol[] declarations = allSymbols
                .OfType<FunctionDeclarationSymbol>()
                .ToArray();

            // Invocations inside system units are dropped here. As a result, neither the function
            // usage navigation nor the function rename ever touches them.
            FunctionInvocationSymbol[] invocations = allSymbols
                .OfType<FunctionInvocationSymbol>()
                .Where(item => IsNotSystemUnitById(item.ParentSourceFileId))
                .ToArray();

            // The first function declaration in the symbol's own file, or null. Only the
            // return-variable builder uses it, as the function that owns that variable.
            FunctionDeclarationSymbol declaration = declarations.
                FirstOrDefault(f => f.ParentSourceFileId == symbol.ParentSourceFileId);

            // Arms are tested top to bottom and the first match wins, so a symbol fitting several
            // types gets the earlier builder. Invocations of predefined functions, and any other
            // symbol kind, get no actions.
            return symbol switch
            {
                VariableDeclarationSymbol d => CreateActionsFromVariableDeclaration(d, variables, allSymbols, sourceFile),
                FunctionReturnVariableSymbol v => CreateActionsFromReturnVariable(v, variables, invocations, declaration),
                FunctionBlockInvocationVariableSymbol v => CreateActionsFromFbInvocationVariable(v, allSymbols),
                VariableSymbol v => CreateActionsFromVariableInvocation(v, variables),
                FunctionInvocationSymbol { Function.IsPredefined: false } i =>
                    CreateActionsFromFunctionInvocation(i, declarations, invocations, allSymbols),
                FunctionDeclarationSymbol d => CreateActionsFromFunctionDeclaration(d, invocations, variables),
                FunctionBlockDeclarationSymbol d => CreateActionsFromFbDeclaration(d, allSymbols),
                FunctionBlockInstanceTypeSymbol t => CreateActionsFromFbInstanceType(t, allSymbols),
                _ => Enumerable.Empty<CodeAction>()
            };
        }

        /// <summary>
        /// Создание действий для объявления переменных.
        /// </summary>
        /// <param name="declaration">переменная.</param>
        /// <param name="variables">список переменных в заданном контексте.</param>
        /// <param name="symbols">список всех символов.</param>
        /// <param name="sourceFileId">идентификатор текущего файла-источника.</param>
        /// <returns>набор действий для переменной.</returns>
        private static IEnumerable<CodeAction> CreateActionsFromVariableDeclaration(
            VariableDeclarationSymbol declaration,
            IEnumerable<IVariableSymbol> variables,
            IEnumerable<ISymbol> symbols,
            string sourceFileId)
        {
            // Collects the declaration's usages: current-file variables with the same name and
            // type, minus declarations and function block invocation variables. To these it adds
            // function block invocation variables from any unit whose declaring unit is this file
            // and that match the declaration.
            IVariableSymbol[] connected = GetLinkedVariableSymbols(declaration, variables)
                .Where(s => s is not VariableDeclarationSymbol and not FunctionBlockInvocationVariableSymbol)
                .Concat(symbols
                    .OfType<FunctionBlockInvocationVariableSymbol>()
                    .Where(item => item.DeclarationUnitUid.Equals(sourceFileId, StringComparison.Ordinal))
                    .Where(item => IsSymbolsForOneVariable(item, declaration)))
                .ToArray();

            // One go-to-usage action per connected symbol, each opening that symbol's own file.
            IEnumerable<CodeAction> gotoActions = connected
                .Select(s => new GotoUsageAction(s, s.ParentSourceFileId));

            // Rename is offered only when at least one usage exists, and it covers the usages plus
            // the declaration itself. With no usages the result is the empty go-to list.
            return connected.Any()
                ? new RenameSymbolAction(connected.Append(declaration)).ToEnumerable().Concat(gotoActions)
                : gotoActions;
        }

        /// <summary>
        /// Создание действий для переменных, не являющихся объявлениями переменных.
        /// </summary>
        /// <param name="target">переменная.</param>
        /// <param name="variables">список переменных в заданном контексте.</param>
        /// <returns>набор действий.</returns>
        private static IEnumerable<CodeAction> CreateActionsFromVariableInvocation(
            VariableSymbol target,
            IEnumerable<IVariableSymbol> variables)
        {
            // The target itself is among the current-file variables, so it matches itself and
            // always lands in this list.
            IVariableSymbol[] connected = GetLinkedVariableSymbols(target, variables)
                .Where(s => s is not FunctionBlockInvocationVariableSymbol)
                .ToArray();

            // Normally never empty for a current-file target, since the target matches itself.
            if (!connected.Any()) return Enumerable.Empty<CodeAction>();

            // Declarations matching the target become go-to-definition actions and every other
            // linked symbol becomes a go-to-usage, all opened from the target's file.
            IEnumerable<CodeAction> navActions = CreateUsageActionsFromConnectedVariables(target, connected);
            // The rename covers all linked variables, declarations included, but excludes function
            // block invocation variables.
            return new RenameSymbolAction(connected).ToEnumerable().Concat(navActions);
        }

        /// <summary>
        /// Создание действий для переменной, возвращаемой функцией.
        /// </summary>
        /// <param name="target">переменная.</param>
        /// <param name="variables">список переменных в контексте.</param>
        /// <param name="functionInvocations">список вызовов функций.</param>
        /// <param name="function">функция.</param>
        /// <returns>набор действий.</returns>
        private static IEnumerable<CodeAction> CreateActionsFromReturnVariable(
            FunctionReturnVariableSymbol target,
            IEnumerable<IVariableSymbol> variables,
            FunctionInvocationSymbol[] functionInvocations,
            FunctionDeclarationSymbol function)
        {
            // Lazy sequence, so it is enumerated once in GetFunctionUsages and again when the
            // navigation actions are read.
            IEnumerable<IVariableSymbol> connected = GetLinkedVariableSymbols(target, variables);

            // When the function is null, no invocation matches a null name. The rename set then
            // holds only the return-variable occurrences of the current file.
            var used = GetFunctionUsages(function, functionInvocations, connected).ToArray();

            // Navigation covers the linked variable occurrences plus every non-system call of the
            // function named by the return variable.
            IEnumerable<CodeAction> navigationActions =
                CreateUsageActionsFromConnectedVariables(target, connected)
                    .Concat(CreateGotoUsagesOfFunction(target.FunctionName, functionInvocations));

            // Go to definition is appended last, and only when the file has a function
            // declaration.
            if (function is not null)
                navigationActions = navigationActions.Append(
                    new GotoDefinitionAction(function, target.ParentSourceFileId));

            IEnumerable<CodeAction> renameAction = new RenameSymbolAction(used).ToEnumerable();
            return renameAction.Concat(navigationActions);
        }

        /// <summary>
        /// Создание действий для вызова функций.
        /// </summary>
        private IEnumerable<CodeAction> CreateActionsFromFunctionInvocation(
            FunctionInvocationSymbol invocation,
            FunctionDeclarationSymbol[] declarations,
            FunctionInvocationSymbol[] invocations,
            ISymbol[] allSymbols)
        {
            // Matches by name ignoring case across all units and takes the first hit, which may be
            // a declaration in a system unit.
            FunctionDeclarationSymbol declaration = declarations
                .FirstOrDefault(d => d.Function.Name.Equals(invocation.Function.Name, StringComparison.OrdinalIgnoreCase));

            // An iterator method: nothing here, including the repository calls, runs until the
            // result is enumerated.
            if (declaration is null) yield break;

            // Declarations in system units get navigation to calls only, with no rename and no go
            // to definition.
            bool isNotSystem = IsNotSystemUnitById(declaration.ParentSourceFileId);
            // Return variables are searched only in the declaration's file, matched by function
            // name ignoring case. For example, a declaration of Foo and a call to FOO still pair
            // up.
            IReadOnlyCollection<FunctionReturnVariableSymbol> returnVariables = isNotSystem
                ? allSymbols
                    .OfType<FunctionReturnVariableSymbol>()
                    .Where(s => s.ParentSourceFileId == declaration.ParentSourceFileId &&
                                s.FunctionName.Equals(invocation.Function.Name, StringComparison.OrdinalIgnoreCase))
                    .ToArray()
                : Array.Empty<FunctionReturnVariableSymbol>();

            if (isNotSystem)
            {
                // The rename covers the non-system calls, the return variables and the
                // declaration.
                IEnumerable<ISymbol> used = GetFunctionUsages(declaration, invocations, returnVariables);
                yield return new RenameSymbolAction(used);
            }

            // Call-site navigation comes before return-variable navigation, for system and
            // non-system declarations alike.
            foreach (CodeAction action in CreateGotoUsagesOfFunction(invocation.Function.Name, invocations)
                .Concat(CreateGotoReturnVariablesActions(declaration, returnVariables)))
            {
                yield return action;
            }

            if (!isNotSystem) yield break;

            // Go to definition is always the last action and is omitted for system declarations.
            yield return new GotoDefinitionAction(declaration, declaration.ParentSourceFileId);
        }

        /// <summary>
        /// Создание действий для объявления функций.
        /// </summary>
        /// <param name="function">функция.</param>
        /// <param name="invocations">список вызовов функций.</param>
        /// <param name="variables">список переменных в заданном контексте.</param>
        /// <returns>набор действий.</returns>
        private IEnumerable<CodeAction> CreateActionsFromFunctionDeclaration(
            FunctionDeclarationSymbol function,
            FunctionInvocationSymbol[] invocations,
            IEnumerable<IVariableSymbol> variables)
        {
            // Because the variables come only from the current file, return variables in other
            // files are not listed.
            FunctionReturnVariableSymbol[] returnVariables = variables
                .OfType<FunctionReturnVariableSymbol>()
                .Where(v => v.FunctionName.Equals(function.Function.Name, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Computed eagerly, unlike the lazy return-variable sequence, which is also
            // materialized by its helper.
            CodeAction[] usages = CreateGotoUsagesOfFunction(function.Function.Name, invocations);
            IEnumerable<CodeAction> gotoReturnActions = CreateGotoReturnVariablesActions(function, returnVariables);

            // Built on every call but returned only for non-system functions.
            var renameAction = new RenameSymbolAction(GetFunctionUsages(function, invocations, returnVariables));

            // Here the system check is by function name rather than by file id. Non-system
            // functions get rename, then calls, then return variables. System functions get return
            // variables, then calls.
            return IsNotSystemUnitByName(function.Function.Name)
                ? renameAction.ToEnumerable().Concat(usages).Concat(gotoReturnActions)
                : gotoReturnActions.Concat(usages);
        }

        /// <summary>
        /// Создание действий для объявления функциональных блоков.
        /// </summary>
        /// <param name="fbd">функциональный блок.</param>
        /// <param name="symbols">список всех символов.</param>
        /// <returns>набор действий.</returns>
        private IEnumerable<CodeAction> CreateActionsFromFbDeclaration(
            FunctionBlockDeclarationSymbol fbd,
            IEnumerable<ISymbol> symbols)
        {
            // Instances come from all units, system ones included, and match the block name
            // ignoring case.
            List<FunctionBlockInstanceTypeSymbol> instances = symbols
                .OfType<FunctionBlockInstanceTypeSymbol>()
                .Where(item => string.Equals(item.Type, fbd.FunctionBlock.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Rename covers every instance type plus the block declaration. OfType<ISymbol> only
            // widens the element type for Append.
            var renameAction = new RenameSymbolAction(instances.OfType<ISymbol>().Append(fbd));

            IEnumerable<GotoUsageAction> gotoActions = instances
                .Select(item => new GotoUsageAction(item, item.ParentSourceFileId));

            // For a system block only navigation to the instances is offered.
            return IsNotSystemUnitByName(fbd.FunctionBlock.Name)
                ? renameAction.ToEnumerable()
                    .OfType<CodeAction>()
                    .Concat(gotoActions)
                : gotoActions;
        }

        /// <summary>
        /// Создание действий для типов функциональных блоков, объявленнных в переменных.
        /// </summary>
        /// <param name="fbit">тип функционального блока, объявленный в переменной.</param>
        /// <param name="symbols">список символов.</param>
        /// <returns>набор действий.</returns>
        private IEnumerable<CodeAction> CreateActionsFromFbInstanceType(
            FunctionBlockInstanceTypeSymbol fbit,
            IReadOnlyCollection<ISymbol> symbols)
        {
            // A type that names a function block with no visible declaration gives no actions.
            FunctionBlockDeclarationSymbol fbd = symbols
                .OfType<FunctionBlockDeclarationSymbol>()
                .FirstOrDefault(item => string.Equals(item.FunctionBlock.Name, fbit.Type, StringComparison.OrdinalIgnoreCase));
            // Reached when no function block declaration carries the type's name, compared
            // ignoring case.
            if (fbd is null) return Enumerable.Empty<CodeAction>();

            // Unlike in the block-declaration builder, instance types in system units are left out
            // here. The instance under the caret stays in the list when its unit is not a system
            // unit.
            List<ISymbol> usages = symbols
                .OfType<FunctionBlockInstanceTypeSymbol>()
                .Where(item
                    => IsNotSystemUnitById(item.ParentSourceFileId) &&
                       string.Equals(item.Type, fbit.Type, StringComparison.OrdinalIgnoreCase))
                .Cast<ISymbol>()
                .ToList();

            IEnumerable<GotoUsageAction> gotoActions = usages
                .Select(item => new GotoUsageAction(item, item.ParentSourceFileId));

            // Non-system types get rename (usages plus declaration), then go to each usage, then
            // go to definition last. System types get navigation only.
            return IsNotSystemUnitByName(fbit.Type)
                ? Enumerable.Repeat<CodeAction>(new RenameSymbolAction(usages.Append(fbd)), 1)
                    .Concat(gotoActions)
                    .Append(new GotoDefinitionAction(fbd, fbd.ParentSourceFileId))
                : gotoActions;
        }

        /// <summary>
        /// Создание действий для вызова функциональных блоков в переменных.
        /// </summary>
        /// <param name="fbiv">переменная.</param>
        /// <param name="otherSymbols">список символов всех юнитов.</param>
        /// <returns>набор действий.</returns>
        private IEnumerable<CodeAction> CreateActionsFromFbInvocationVariable(
            FunctionBlockInvocationVariableSymbol fbiv,
            ISymbol[] otherSymbols)
        {
            // Other invocations of the same variable: same name ignoring case, same type and same
            // declaring unit. The caret's own symbol and symbols in system units are excluded.
            IEnumerable<GotoUsageAction> gotoActions = otherSymbols
                .OfType<FunctionBlockInvocationVariableSymbol>()
                .Where(item => IsNotSystemUnitById(item.ParentSourceFileId) && item != fbiv && IsSymbolsForOneVariable(item, fbiv))
                .Select(item => new GotoUsageAction(item, item.ParentSourceFileId));

            // Looks for the variable's declaration in its declaring unit by name ignoring case. If
            // there is none, or more than one, an InvalidOperationException propagates out of
            // CollectByCaretPosition.
            VariableDeclarationSymbol declaration = otherSymbols
                .OfType<VariableDeclarationSymbol>()
                .SingleOrDefault(item => item.ParentSourceFileId.Equals(fbiv.DeclarationUnitUid, StringComparison.Ordinal) && item.VariableName.Equals(fbiv.VariableName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException();

            GotoDefinitionAction action = new(declaration, declaration.ParentSourceFileId);

            // The declaration is found even in a system unit, but go to definition is offered only
            // for a non-system declaring unit.
            return IsNotSystemUnitById(fbiv.DeclarationUnitUid)
                ? action.ToEnumerable().OfType<CodeAction>().Concat(gotoActions)
                : gotoActions;
        }

        /// <summary>
        /// Создание действий для возвращаемых функцией переменных.
        /// </summary>
        /// <param name="fd">функция.</param>
        /// <param name="variables">список переменных в заданном контексте.</param>
        /// <returns>набор действий.</returns>
        private static IEnumerable<CodeAction> CreateGotoReturnVariablesActions(
            FunctionDeclarationSymbol fd,
            IEnumerable<FunctionReturnVariableSymbol> variables)
        {
            // Each return variable opens in its own file. The array is materialized, so the result
            // can be enumerated again at no extra cost.
            return variables
                .Select(v => new GotoUsageAction(v, v.ParentSourceFileId))
                .ToArray();
        }

        /// <summary>
        /// Получение символов переменных, относящихся к объявлению функции.
        /// </summary>
        /// <param name="function">функция</param>
        /// <param name="functionInvocations">сигнатуры вызова функции</param>
        /// <param name="connectedVariables">переменные, подключенные к функции</param>
        /// <returns>набор символов</returns>
        private static IEnumerable<ISymbol> GetFunctionUsages(
            FunctionDeclarationSymbol function,
            FunctionInvocationSymbol[] functionInvocations,
            IEnumerable<IVariableSymbol> connectedVariables)
        {
            // Order is matching calls, then the given variables, then the declaration. The
            // declaration is appended even when it is null.
            return functionInvocations
                .Where(i => i.Function.Name.Equals(function?.Function.Name, StringComparison.OrdinalIgnoreCase))
                .Cast<ISymbol>()
                .Concat(connectedVariables)
                .Append(function)
                .NotNull();
        }

        /// <summary>
        /// Создание действий для переменных, с которыми производится работа.
        /// </summary>
        /// <param name="target">переменная.</param>
        /// <param name="connectedSymbols">переменные, с которыми работали.</param>
        /// <returns>набор действий.</returns>
        private static IEnumerable<CodeAction> CreateUsageActionsFromConnectedVariables(
            IVariableSymbol target,
            IEnumerable<IVariableSymbol> connectedSymbols)
        {
            // Every declaration reaching here already matches the target by name and type, so it
            // becomes go to definition. Distinct relies on whatever equality the action types
            // define.
            return connectedSymbols
                .Select(s => CreateActionBySymboldType(target, s, target.ParentSourceFileId))
                .Distinct()
                .NotNull();
        }

        /// <summary>
        /// Получение переменных, привязанных к заданной переменной.
        /// </summary>
        private static IEnumerable<IVariableSymbol> GetLinkedVariableSymbols(
            IVariableSymbol target,
            IEnumerable<IVariableSymbol> variables)
        {
            // Keeps only variables with the target's name, ignoring case, and its type, so the
            // target itself also matches.
            return variables.Where(s => IsSymbolsForOneVariable(s, target));
        }

        /// <summary>
        /// Создать действие перехода.
        /// </summary>
        /// <param name="sourceSymbol">переменная, для которой вызывается перехд.</param>
        /// <param name="inUseSymbol">переменная, использованная для построения действия.</param>
        /// <param name="sourceFile">файл переменной, на которой стоит курсор.</param>
        /// <returns>действие.</returns>
        private static GotoCodeAction CreateActionBySymboldType(
            IVariableSymbol sourceSymbol,
            IVariableSymbol inUseSymbol,
            string sourceFile)
        {
            // The null arm is reachable even after the type arms, because null never matches a
            // type pattern. A declaration that does not match the source variable yields null
            // rather than an action.
            return inUseSymbol switch
            {
                VariableDeclarationSymbol d when IsSymbolsForOneVariable(d, sourceSymbol)
                    => new GotoDefinitionAction(inUseSymbol, sourceFile),
                VariableDeclarationSymbol d when !IsSymbolsForOneVariable(d, sourceSymbol)
                    => null,
                null => throw new ArgumentNullException(nameof(inUseSymbol)),
                _ => new GotoUsageAction(inUseSymbol, sourceFile)
            };
        }

        /// <summary>
        /// Создать действия для вызовов функции.
        /// </summary>
        private static CodeAction[] CreateGotoUsagesOfFunction(
            string targetFunctionName,
            FunctionInvocationSymbol[] functionInvocations)
        {
            // Name match ignores case, so calls to foo and FOO both become go-to-usage actions,
            // each opening its own file.
            return functionInvocations
                .Where(fi => fi.Function.Name.Equals(targetFunctionName, StringComparison.OrdinalIgnoreCase))
                .Select(fi => new GotoUsageAction(fi, fi.ParentSourceFileId))
                .ToArray();
        }

        /// <summary>
        /// Names are compared ignoring case, as in the function block overload below. Two variables
        /// with the same name and type count as one variable.
        /// </summary>
        private static bool IsSymbolsForOneVariable(IVariableSymbol symbol1, IVariableSymbol symbol2)
        {
            // For example, Counter and COUNTER with the same type match. Two variables named
            // Counter with different types do not.
            return symbol1.VariableName.Equals(symbol2.VariableName, StringComparison.OrdinalIgnoreCase) &&
                symbol1.VariableType == symbol2.VariableType;
        }

        /// <summary>
        /// Also requires the same declaring unit id, compared ordinally, so equal names declared in
        /// different units stay separate.
        /// </summary>
        private static bool IsSymbolsForOneVariable(
            FunctionBlockInvocationVariableSymbol symbol1,
            FunctionBlockInvocationVariableSymbol symbol2)
        {
            return symbol1.VariableName.Equals(symbol2.VariableName, StringComparison.OrdinalIgnoreCase) &&
                symbol1.VariableType.Equals(symbol2.VariableType) &&
                symbol1.DeclarationUnitUid.Equals(symbol2.DeclarationUnitUid, StringComparison.Ordinal);
        }

        /// <summary>
        /// Является ли юнит с Id не системным.
        /// </summary>
        /// <param name="sourceFileId">ID в компиляции.</param>
        /// <returns>true or false.</returns>
        private bool IsNotSystemUnitById(string sourceFileId)
        {
            // True when the repository does not mark this file id as a system unit.
            return !_unitRepository.ContainsSystemUnitBySourceFileId(sourceFileId);
        }

        /// <summary>
        /// Является ли юнит с Name не системным.
        /// </summary>
        /// <returns>true or false.</returns>
        private bool IsNotSystemUnitByName(string name)
        {
            // True when the repository does not mark this name as belonging to a system unit.
            // Function and function block builders use this check.
            return !_unitRepository.ContainsSystemUnitByName(name);
        }
    }
}
