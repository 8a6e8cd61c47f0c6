/*
 * Builds, once, a fixed table of 18 built-in functions and the operation sequences that stand in
 * for a call to each of them. Each entry pairs a Function declaration with zero, one or two
 * SimpleOperations, and that declaration gives a name, a return type, parameters and no locals.
 * The static constructor fills both the public list of declarations and the private lookup from
 * the same list. GetFunctionOperations later answers by looking a function up in that dictionary,
 * and nothing is added or removed after initialization.
 */
using Jalmenex.STLanguage.Domain.SyntaxTree;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Domain.Compilation.Operations;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    internal static class PredefinedInlineFunctionsManager
    {
        /// <summary>
        /// Maps each declared function to its operation sequence; lookups rely on IFunction's
        /// equality, so only the instances created in the static constructor, or ones equal to
        /// them, are found. The sequences are stored once and shared, not rebuilt per request.
        /// </summary>
        private static readonly IReadOnlyDictionary<IFunction, IEnumerable<Operation>>
            _functionToOperations;

        /// <summary>
        /// Declarations in the order listed in the static constructor; every entry is also a key of
        /// the dictionary, because both are built from the same list.
        /// </summary>
        public static IReadOnlyCollection<IFunction> PredefinedFunctions { get; }

        /// <summary>
        /// Returns the stored sequence as is, so every caller receives the same operation objects.
        /// An empty sequence is a valid result and means the call adds no instructions. A function
        /// not in the table raises ArgumentException naming it.
        /// </summary>
        public static IEnumerable<Operation> GetFunctionOperations(IFunction function)
        {
            // TryGetValue avoids a KeyNotFoundException and lets the message name the function
            // that was not found.
            if (!_functionToOperations.TryGetValue(function, out var operations))
            {
                throw new ArgumentException($"{function.Name} is not predefined");
            }

            return operations;
        }

        /// <summary>
        /// Runs once, before the first use of the class. If it throws, for example when two entries
        /// compare equal as dictionary keys, the type becomes unusable and every later access
        /// raises TypeInitializationException.
        /// </summary>
        static PredefinedInlineFunctionsManager()
        {
            // The four conversions between Int and DateTimeSince2000 or Time map to empty
            // sequences: only the declared parameter and return types differ. Each
            // SimpleOperation's second argument follows the parameter count: +1 for get_date_time
            // and get_time, which take no arguments, 0 for the one-argument functions, and -1 for
            // pow, shl and shr, which take two. Several functions share an opcode: bool_to_udint
            // and udint_to_bool both use ToBit, and bool_to_real and udint_to_real both use
            // UlongToFloat. real_to_bool is the only two-step entry and lists FloatToUlong before
            // ToBit.
            var functionsWithOperations = new List<(IFunction function, IEnumerable<Operation> operations)>
            {
                (function: new Function(
                        "udint_to_dt",
                        StType.DateTimeSince2000,
                        new Variable[]
                        {
                            new Variable("arg", StType.Int, VariableScope.Public)
                        },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: Enumerable.Empty<Operation>()),
                (function: new Function(
                        "udint_to_time",
                        StType.Time,
                        new Variable[]
                        {
                            new Variable("arg", StType.Int, VariableScope.Public)
                        },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: Enumerable.Empty<Operation>()),
                (function: new Function(
                        "time_to_udint",
                        StType.Int,
                        new Variable[]
                        {
                            new Variable("arg", StType.Time, VariableScope.Public)
                        },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: Enumerable.Empty<Operation>()),
                (function: new Function(
                        "dt_to_udint",
                        StType.Int,
                        new Variable[]
                        {
                            new Variable("arg", StType.DateTimeSince2000, VariableScope.Public)
                        },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: Enumerable.Empty<Operation>()),
                (function: new Function(
                        "get_date_time",
                        StType.DateTimeSince2000,
                        Array.Empty<Variable>(),
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.GetDateTime, 1, 0).ToEnumerable()),
                (function: new Function(
                        "get_time",
                        StType.Time, Array.Empty<Variable>(),
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.GetTime, 1, 0).ToEnumerable()),
                (function: new Function(
                        "bool_to_udint",
                        StType.Int,
                        new Variable[] { new Variable("arg", StType.Bool, VariableScope.Public) },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.ToBit, 0, 0).ToEnumerable()),
                (function: new Function(
                        "bool_to_real",
                        StType.Real,
                        new Variable[] { new Variable("arg", StType.Bool, VariableScope.Public) },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.UlongToFloat, 0, 0).ToEnumerable()),
                (function: new Function(
                        "udint_to_bool",
                        StType.Bool,
                        new Variable[] { new Variable("arg", StType.Int, VariableScope.Public) },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.ToBit, 0, 0).ToEnumerable()),
                (function: new Function(
                        "udint_to_real",
                        StType.Real,
                        new Variable[] { new Variable("arg", StType.Int, VariableScope.Public) },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.UlongToFloat, 0, 0).ToEnumerable()),
                (function: new Function(
                        "real_to_bool",
                        StType.Bool,
                        new Variable[]
                        {
                            new Variable("arg", StType.Real, VariableScope.Public)
                        },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new[]
                    {
                        new SimpleOperation(OpCode.FloatToUlong, 0, 0),
                        new SimpleOperation(OpCode.ToBit, 0, 0)
                    }),
                (function: new Function(
                        "real_to_udint",
                        StType.Int,
                        new Variable[] { new Variable("arg", StType.Real, VariableScope.Public) },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.FloatToUlong, 0, 0).ToEnumerable()),
                (function: new Function(
                        "abs",
                        StType.Real,
                        new Variable[] { new Variable("arg", StType.Real, VariableScope.Public) },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.FAbs, 0, 0).ToEnumerable()),
                (function: new Function(
                        "pow",
                        StType.Real,
                        new Variable[]
                        {
                            new Variable("base", StType.Real, VariableScope.Public),
                            new Variable("exponent", StType.Real, VariableScope.Public)
                        },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.FPow, -1, 0).ToEnumerable()),
                (function: new Function(
                        "shl",
                        StType.Int,
                        new Variable[]
                        {
                            new Variable("arg", StType.Int, VariableScope.Public),
                            new Variable("arg", StType.Int, VariableScope.Public)
                        },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.LShift, -1, 0).ToEnumerable()),
                (function: new Function(
                        "shr",
                        StType.Int,
                        new Variable[]
                        {
                            new Variable("arg", StType.Int, VariableScope.Public),
                            new Variable("arg", StType.Int, VariableScope.Public)
                        },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.RShift, -1, 0).ToEnumerable()),
                (function: new Function(
                        "dc32",
                        StType.Int,
                        new Variable[] { new Variable("arg", StType.Int, VariableScope.Public) },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.Decode32, 0, 0).ToEnumerable()),
                (function: new Function(
                        "cd32",
                        StType.Int,
                        new Variable[] { new Variable("arg", StType.Int, VariableScope.Public) },
                        Array.Empty<LocalVariable>(),
                        true),
                    operations: new SimpleOperation(OpCode.Code32, 0, 0).ToEnumerable())
            };

            // ToList fixes the declaration order. The list and the dictionary hold the same
            // Function instances, so an item taken from PredefinedFunctions resolves in
            // GetFunctionOperations.
            PredefinedFunctions = functionsWithOperations.Select(item => item.function).ToList();

            // ToDictionary throws ArgumentException if two keys compare equal, which would surface
            // as a failed static constructor; here each Function is a separately constructed
            // instance.
            _functionToOperations = functionsWithOperations.ToDictionary(
                pair => pair.function,
                pair => pair.operations);
        }
    }
}
