/*
 * Converts compiler-side objects (compiled networks, compilation units, function and
 * function-block data, syntax-tree variables and parsed default-value expressions) into STContext
 * message types. Every member is static and keeps no state, so calls can come in any order. The
 * public entry points gather pins, documentation and variable indexes, then hand off to private
 * helpers that map pin types, array ranges, variables and default values. For function blocks, a
 * name-to-index dictionary is built from the global variables first, and each input and output pin
 * is then looked up in it. Source file ids go through Guid.Parse, so an id that is not a Guid
 * throws FormatException.
 */
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Documentation;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.SourceModel;
using STContext.Messages;
using STContext.Messages.Events;
using StParser.Expressions;
using StParser.Types;
using ArrayRange = STContext.Messages.ArrayRange;
using FunctionBlockDocumentation = STContext.Messages.FunctionBlockDocumentation;
using FunctionBlockTemplate = STContext.Messages.FunctionBlockTemplate;
using FunctionDocumentation = STContext.Messages.FunctionDocumentation;
using Function = STContext.Messages.Function;
using Variable = Jalmenex.STLanguage.Domain.SyntaxTree.Variable;

namespace Jalmenex.STLanguage.Application
{
    public class Translator
    {
        /// <summary>
        /// The source file id is parsed as a Guid, and the result of network.Emit() is passed into
        /// the message with the network number and stack size.
        /// </summary>
        public static CompiledProgramNetwork To(PCodeNetwork network) =>
            new(Guid.Parse(network.SourceFile), network.Emit(), network.ProgramNetwork.Number, network.StackSize);

        public static UnitPinMetaData ToMetaData(UnitPin pin) => new(pin.Description);

        /// <summary>
        /// Int, Real, Bool and Time are matched by equality, while DateTime uses AreEquivalent. Any
        /// other type falls to Undefined, so array pins must pass their element type rather than
        /// the array type.
        /// </summary>
        public static DataType To(StType type)
        {
            DataType result;

            if (type == StType.Int)
                result =  DataType.Int;
            else if (type == StType.Real)
                result = DataType.Real;
            else if (type == StType.Bool)
                result = DataType.Bool;
            else if (type == StType.Time)
                result = DataType.Time;
            else if (type.AreEquivalent(StType.DateTimeSince2000))
                result = DataType.DateTime;
            else
                result = DataType.Undefined;

            return result;

        }

        /// <summary>
        /// The column is shifted down by one before it goes into the usage, so column 5 becomes 4.
        /// Line and length are copied unchanged.
        /// </summary>
        public static CompilationUnitUsage To(ISymbol symbol, string text) =>
            new(Guid.Parse(symbol.ParentSourceFileId), symbol.Line, symbol.Column - 1, text, symbol.Length);

        /// <summary>
        /// Single() throws unless the unit has exactly one output.
        /// </summary>
        public static Function ToFunction(FunctionData data)
        {
            var inputs = data.UnitData.Inputs.Select(ToInput).ToArray();
            var output = ToOutput(data.UnitData.Outputs.Single());
            var uniqueId = Guid.Parse(data.UnitData.SourceFileId);

            // Inputs come before outputs, so pin names and descriptions in the documentation stay
            // in that order.
            UnitPin[] pins = data.UnitData.Inputs.Concat(data.UnitData.Outputs).ToArray();

            var documentation = To(
                data.UnitData.SourceFileId,
                data.Documentation,
                pins);
            return new(uniqueId, inputs, output, data.UnitData.Name, documentation);
        }

        public static FunctionBlockTemplate ToFunctionBlock(FunctionBlockData data)
        {
            // Only template variables and block-instance variables yield a pair, and any other
            // kind gives the default (null, 0), which the Where drops. ToDictionary throws
            // ArgumentException when two of them share a name.
            var variableIndexes = data.UnitData.GlobalVariables
                .Select(item =>
                {
                    if (item is FunctionBlockTemplateVariable templateVariable)
                        return (templateVariable.Name, templateVariable.Index);

                    if (item is VariableAsFunctionBlockInstance instance)
                        return (instance.Name, instance.Index);

                    return default;
                })
                .Where(item => item.Name != null || item.Index != 0)
                .ToDictionary(item => item.Name, item => item.Index);

            // Same steps as the CompilationUnit overload below, but read from the wrapped UnitData
            // and its documentation.
            var uniqueId = Guid.Parse(data.UnitData.SourceFileId);
            var documentation = To(
                data.UnitData.SourceFileId,
                data.Documentation,
                data.UnitData.Inputs.Concat(data.UnitData.Outputs).ToArray());

            // Every input pin must have a matching global variable name, or GetVariableIndexByName
            // throws. Because Select is deferred, that lookup runs only when the sequence is
            // enumerated.
            var inputs = data.UnitData.Inputs
                .Select(item => ToFunctionBlockInput(item, GetVariableIndexByName(item.Name, variableIndexes)));
            // Globals are sorted by their Index before conversion. An unsupported variable kind
            // throws NotSupportedException once the sequence is enumerated.
            var globalVariables = GetOrderedVariables(data.UnitData.GlobalVariables).Select(To);
            var outputs = data.UnitData.Outputs
                .Select(item => ToOutput(item, GetVariableIndexByName(item.Name, variableIndexes)));
            return new(
                uniqueId,
                inputs,
                globalVariables,
                outputs,
                data.UnitData.Name,
                documentation);
        }

        public static FunctionBlockTemplate ToFunctionBlock(
            CompilationUnit unit,
            Jalmenex.STLanguage.Domain.Documentation.FunctionBlockDocumentation documentation)
        {
            // Builds the name-to-index map the same way as the FunctionBlockData overload, with
            // the same exceptions for duplicate names.
            var variableIndexes = unit.GlobalVariables
                .Select(item =>
                {
                    if (item is FunctionBlockTemplateVariable templateVariable)
                        return (templateVariable.Name, templateVariable.Index);

                    if (item is VariableAsFunctionBlockInstance instance)
                        return (instance.Name, instance.Index);

                    return default;
                })
                .Where(item => item.Name != null || item.Index != 0)
                .ToDictionary(item => item.Name, item => item.Index);

            var uniqueId = Guid.Parse(unit.SourceFileId);
            var messageDocumentation = To(
                unit.SourceFileId,
                documentation,
                unit.Inputs.Concat(unit.Outputs).ToArray());

            var inputs = unit.Inputs
                .Select(item => ToFunctionBlockInput(item, GetVariableIndexByName(item.Name, variableIndexes)));
            var globalVariables = GetOrderedVariables(unit.GlobalVariables).Select(To);
            var outputs = unit.Outputs
                .Select(item => ToOutput(item, GetVariableIndexByName(item.Name, variableIndexes)));
            return new(
                uniqueId,
                inputs,
                globalVariables,
                outputs,
                unit.Name,
                messageDocumentation);
        }

        /// <summary>
        /// Array pins are not special-cased here: each pin's full type goes to To(StType), and the
        /// documentation is built inline, not through the helper.
        /// </summary>
        public static Function ToFunction(CompilationUnit unit, Jalmenex.STLanguage.Domain.Documentation.FunctionDocumentation documentation)
        {
            var uniqueId = Guid.Parse(unit.SourceFileId);
            var pins = unit.Inputs.Concat(unit.Outputs).ToArray();
            // Single() on the outputs throws unless there is exactly one.
            return new(
                uniqueId,
                unit.Inputs.Select(item => new Input(To(item.Type), item.Name, ToMetaData(item))),
                unit.Outputs
                    .Select(item => new Output(To(item.Type), item.Name))
                    .Single(),
                unit.Name,
                new FunctionDocumentation(
                    uniqueId,
                    documentation.Description,
                    documentation.Author,
                    documentation.GroupName,
                    documentation.OutputDescription,
                    pins.Select(item => item.Name),
                    pins.Select(item => item.Description),
                    documentation.Password));
        }

        /// <summary>
        /// Names and descriptions are passed as deferred sequences over the same pin collection, so
        /// index i in both refers to the same pin.
        /// </summary>
        public static FunctionDocumentation To(
            string uniqueId,
            Jalmenex.STLanguage.Domain.Documentation.FunctionDocumentation documentation,
            IReadOnlyCollection<UnitPin> pins)
        {
            return new(
                Guid.Parse(uniqueId),
                documentation.Description,
                documentation.Author,
                documentation.GroupName,
                documentation.OutputDescription,
                pins.Select(p => p.Name),
                pins.Select(p => p.Description),
                documentation.Password);
        }

        /// <summary>
        /// A null list of invoked ids stays null. Otherwise each string is parsed as a Guid when
        /// the sequence is enumerated.
        /// </summary>
        public static FunctionChangedEvent To(FunctionData data) =>
            new(ToFunction(data), data.InvokedFunctionChanges?.Select(Guid.Parse));

        public static FunctionBlockChangedEvent To(FunctionBlockData data) =>
            new(ToFunctionBlock(data), data.InvokedSourceFileIds?.Select(Guid.Parse));

        /// <summary>
        /// Unlike the function variant, names and descriptions are copied into arrays here, and
        /// there is no output description.
        /// </summary>
        public static FunctionBlockDocumentation To(
            string sourceFileId,
            Jalmenex.STLanguage.Domain.Documentation.FunctionBlockDocumentation documentation,
            IReadOnlyCollection<UnitPin> pins)
        {
            return new(
                Guid.Parse(sourceFileId),
                documentation.Description,
                documentation.Author,
                documentation.GroupName,
                pins.Select(p => p.Name).ToArray(),
                pins.Select(p => p.Description).ToArray(),
                documentation.Password);
        }

        /// <summary>
        /// Each variable is paired with its Index and sorted ascending. OrderBy is stable, so
        /// variables with equal indexes keep their incoming order. For example, indexes 2, 0, 1
        /// come out as 0, 1, 2.
        /// </summary>
        private static IEnumerable<Variable> GetOrderedVariables(IEnumerable<Variable> variables)
        {
            return variables
                .Select(item =>
                {
                    if (item is FunctionBlockTemplateVariable templateVariable) return (templateVariable.Index, Variable: (Variable)templateVariable);
                    if (item is VariableAsFunctionBlockInstance instance) return (instance.Index, Variable: (Variable)instance);
                    throw new NotSupportedException();
                })
                .OrderBy(item => item.Index)
                .Select(item => item.Variable);
        }

        /// <summary>
        /// Copies the start and end bounds into the message range.
        /// </summary>
        private static ArrayRange To(StParser.Types.ArrayRange range) => new(range.Start, range.End);

        /// <summary>
        /// An array pin becomes an InputAsArray that carries the element type and every range
        /// dimension, and any other pin becomes a scalar Input.
        /// </summary>
        private static Input ToInput(UnitPin pin)
        {
            if (pin.Type is ArrayType at)
                return new InputAsArray(To(at.ElementType), pin.Name, ToMetaData(pin), at.Ranges.Select(To));

            return new(To(pin.Type), pin.Name, ToMetaData(pin));
        }

        private static Output ToOutput(UnitPin pin)
        {
            if (pin.Type is ArrayType at)
                return new OutputAsArray(To(at.ElementType), pin.Name, at.Ranges.Select(To));

            return new(To(pin.Type), pin.Name);
        }

        /// <summary>
        /// Like ToOutput above, but the function-block form also carries the pin's variable index.
        /// </summary>
        private static FunctionBlockOutput ToOutput(UnitPin pin, int variableIndex)
        {
            if (pin.Type is ArrayType at)
                return new FunctionBlockOutputAsArray(To(at.ElementType), pin.Name, variableIndex, at.Ranges.Select(To));

            return new(To(pin.Type), pin.Name, variableIndex);
        }

        private static FunctionBlockInput ToFunctionBlockInput(UnitPin pin, int variableIndex)
        {
            if (pin.Type is ArrayType at)
                return new FunctionBlockInputAsArray(To(at.ElementType), pin.Name, variableIndex, ToMetaData(pin),
                    at.Ranges.Select(To));

            return new(To(pin.Type), pin.Name, variableIndex, ToMetaData(pin));
        }

        /// <summary>
        /// Only template variables get an encoded default value, taken from their DefaultValue and
        /// declared type. A block instance is sent as Int with its block type's name, another
        /// non-null variable gets no default, and null throws.
        /// </summary>
        private static STContext.Messages.Variable To(Jalmenex.STLanguage.Domain.SyntaxTree.Variable variable)
        {
            STContext.Messages.Variable result;

            if (variable is FunctionBlockTemplateVariable templateVariable)
            {
                if (templateVariable.Type is ArrayType at)
                    result = new VariableAsArray(To(at.ElementType), templateVariable.Name, To(templateVariable.DefaultValue, templateVariable.Type), at.Ranges.Select(To));
                else
                    result = new(To(templateVariable.Type), templateVariable.Name, To(templateVariable.DefaultValue, templateVariable.Type));
            }
            else if (variable is VariableAsFunctionBlockInstance instance)
                result = new VaraibleAsFunctionBlockInstance(DataType.Int, instance.Name, instance.Type.Name);
            else if (variable != null)
                result = new(To(variable.Type), variable.Name, null);
            else
                throw new NotSupportedException();

            return result;
        }

        /// <summary>
        /// Encodes a default-value expression as little raw bytes as BitConverter gives for the
        /// value's own type. Null and invalid expressions give null, and expression kinds not
        /// listed throw NotSupportedException.
        /// </summary>
        private static byte[]? To(IExpression expression, StType variableType)
        {
            byte[]? result;
            if (expression is IntegerExpression ie)
            {
                switch (variableType)
                {
                    // For a Real variable the integer is converted to float first, so 3 is stored
                    // as the four bytes of 3.0f.
                    case var _ when variableType == StType.Real:
                        result = BitConverter.GetBytes(Convert.ToSingle(ie.Value));
                        break;
                    // Bool and every other type take the integer's bytes unchanged.
                    case var _ when variableType == StType.Bool:
                        result = BitConverter.GetBytes(ie.Value);
                        break;
                    default:
                        result = BitConverter.GetBytes(ie.Value);
                        break;
                }
            }
            else if (expression is FloatExpression fe)
                result = BitConverter.GetBytes(fe.Value);
            else if (expression is BooleanExpression be)
                result = BitConverter.GetBytes(be.Value ? 1 : 0);
            else if (expression is NotExpression ne)
                result = To(ne.Children.FirstOrDefault(), variableType) is { } operand
                    ? BitConverter.GetBytes(BitConverter.ToInt32(operand) == 0 ? 1 : 0)
                    : null;
            else if (expression is InvalidExpression || expression == null)
                result = null;
            else if (expression is ArrayDefaultValueExpression ade)
            {
                // Each element is encoded with the array's element type and the bytes are joined
                // in order. An element that yields null adds no bytes, and variableType must be an
                // ArrayType or the cast throws.
                result = ade.DefaultExpressions
                    .SelectMany(item => To(item, ((ArrayType)variableType).ElementType) ?? Array.Empty<byte>())
                    .ToArray();
            }
            else if (expression is StParser.Expressions.TimeValueExpression tve)
                result = BitConverter.GetBytes(tve.Value);
            else if (expression is StParser.Expressions.DateTimeValueExpression dtve)
                result = BitConverter.GetBytes(dtve.Value);
            else
                throw new NotSupportedException();

            return result;
        }

        /// <summary>
        /// Throws InvalidOperationException when a pin name has no matching global variable.
        /// </summary>
        private static int GetVariableIndexByName(string name, Dictionary<string, int> variableIndexes)
        {
            if (!variableIndexes.TryGetValue(name, out var result))
                throw new InvalidOperationException();

            return result;
        }
    }
}
