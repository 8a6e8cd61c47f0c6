/*
 * Translates parsed ST expression trees into a flat postfix sequence of stack-machine operations,
 * appending them to a NetworkOperationsCollection. Compile is the single entry point: it
 * dispatches on the expression's runtime type, and composite handlers call back into it for their
 * children before adding their own instruction, so operands are emitted before the operator that
 * uses them. A target StType travels down this recursion and decides how integer literals are
 * encoded and whether arithmetic uses integer or float instructions. Variable, array and
 * function-block accesses go to CompileVariableAccessService, while calls are resolved through the
 * module environment and the program network repository.
 */
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Domain.Compilation.Operations;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Properties;
using StParser;
using StParser.Expressions;
using StParser.Types;
using System;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public sealed class CompileExpressionsService
    {
        /// <summary>
        /// Module-level environment, used here only to look up functions and system constants.
        /// Variables and function block templates come from the environment passed into each
        /// Compile call.
        /// </summary>
        private readonly ProgramEnvironment _moduleEnvironment;
        /// <summary>
        /// Maps a called user function's name to its program network and records the
        /// caller-to-callee link for each emitted call.
        /// </summary>
        private readonly IProgramNetworkRepository _programNetworkRepo;
        private readonly IVariableArrayRangeRepository _variableArrayRangeRepo;
        /// <summary>
        /// Gives a variable's base stack position within a network; CompileReadFromArrayIndex adds
        /// the collection's current StackDelta to it.
        /// </summary>
        private readonly IStackLocatedVariableRepository _stackLocatedVariableRepo;
        private readonly NormalizeArrayStartIndex _normalizeArrayStartIndex;
        private readonly CompileVariableAccessService _compileVariableAccessService;
        private readonly CalculateStackSizeService _calculateStack;

        internal CompileExpressionsService(ProgramEnvironment moduleEnvironment, IProgramNetworkRepository programNetworkRepo, IVariableArrayRangeRepository variableArrayRangeRepo, IStackLocatedVariableRepository stackLocatedVariableRepo)
        {
            _moduleEnvironment = moduleEnvironment;
            _programNetworkRepo = programNetworkRepo;
            _variableArrayRangeRepo = variableArrayRangeRepo;
            _stackLocatedVariableRepo = stackLocatedVariableRepo;

            _normalizeArrayStartIndex = new NormalizeArrayStartIndex();
            // The variable access service is built over the same array range and stack position
            // repositories, so both read one view of variable layout.
            _compileVariableAccessService = new CompileVariableAccessService(variableArrayRangeRepo, stackLocatedVariableRepo);
            // Converts a type, or a list of variables, into a count of stack slots; user function
            // calls use it for the return-value reservation and the argument pop count.
            _calculateStack = new CalculateStackSizeService();
        }

        /// <summary>
        /// Each handler appends to networkOperations in place. Only literal, arithmetic, comparison
        /// and grouping cases receive targetType. The logical cases force Bool, bit and array
        /// indices force Int, and variable and function-block accesses ignore it.
        /// </summary>
        internal void Compile(IExpression expression, ProgramEnvironment environment, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType targetType)
        {
            switch (expression)
            {
                case IntegerExpression e:
                    CompileUIntegerConstantExpression(e, networkOperations, targetType);
                    return;
                case FloatExpression e:
                    CompileFloatConstantExpression(e, networkOperations);
                    return;
                case BooleanExpression e:
                    CompileBooleanConstantExpression(e, networkOperations);
                    return;
                case SystemConstantExpression e:
                    CompileSystemConstantExpression(e, networkOperations);
                    return;
                case AdditionExpression e:
                    CompileAdditionExpression(e, environment, programNetwork, networkOperations, targetType);
                    return;
                case SubtractionExpression e:
                    CompileSubtractionExpression(e, environment, programNetwork, networkOperations, targetType);
                    return;
                case MultiplicationExpression e:
                    CompileMultiplicationExpression(e, environment, programNetwork, networkOperations, targetType);
                    return;
                case DivisionExpression e:
                    CompileDivisionExpression(e, environment, programNetwork, networkOperations, targetType);
                    return;
                case ModuloExpression e:
                    CompileModExpression(e, environment, programNetwork, networkOperations, targetType);
                    return;
                case PowerOfExpression e:
                    CompilePowerOfExpression(e, environment, programNetwork, networkOperations, targetType);
                    return;
                case NegationExpression e:
                    CompileNegationExpression(e, environment, programNetwork, networkOperations, targetType);
                    return;
                case AndExpression e:
                    CompileAndExpression(e, environment, programNetwork, networkOperations);
                    return;
                case OrExpression e:
                    CompileOrExpression(e, environment, programNetwork, networkOperations);
                    return;
                case XorExpression e:
                    CompileXorExpression(e, environment, programNetwork, networkOperations);
                    return;
                case NotExpression e:
                    CompileNotExpression(e, environment, programNetwork, networkOperations);
                    return;
                case ComparsionBinaryExpression e:
                    CompileComparsionExpression(e, environment, programNetwork, networkOperations, targetType);
                    return;
                case GroupingExpression e:
                    CompileGroupingExpression(e, environment, programNetwork, networkOperations, targetType);
                    return;
                case VariableExpression e:
                    CompileVariableExpression(e, environment, networkOperations, programNetwork);
                    return;
                case FunctionInvocationExpression e:
                    CompileFunctionInvocation(e, environment, programNetwork, networkOperations);
                    return;
                case BitAccessExpression e:
                    CompileBitAccessExpression(e, environment, programNetwork, networkOperations);
                    return;
                case ArrayIndexInvocationExpression e:
                    CompileArrayIndexInvocationExpression(e, environment, programNetwork, networkOperations);
                    return;
                case IdentifierVariableAccessByDotExpression e:
                    CompileFunctionBlockVariableAccessExpression(e, environment, networkOperations);
                    return;
                case IdentifierArrayVariableAccessByDotExpression e:
                    CompileFunctionBlockArrayVariableElementAccessExpression(e, environment, programNetwork, networkOperations);
                    return;
                case TimeValueExpression e:
                    CompileTimeValueExpression(e, networkOperations);
                    return;
                case DateTimeValueExpression e:
                    CompileDateTimeValueExpression(e, networkOperations);
                    return;
            }

            // Any expression type without a case above ends here, and the exception message
            // carries its runtime type name.
            throw new NotImplementedException($"{expression.GetType()}");
        }

        private NetworkOperationsCollection CompileDateTimeValueExpression(DateTimeValueExpression expression, NetworkOperationsCollection networkOperations)
        {
            // The stored value is pushed as a single argument, whatever the target type, so no
            // int-to-float conversion happens here.
            networkOperations.Add(new PostfixOperation(OpCode.StackLoad, expression.Value, 1, expression.Line));
            return networkOperations;
        }

        private static NetworkOperationsCollection CompileTimeValueExpression(TimeValueExpression expression, NetworkOperationsCollection networkOperations)
        {
            // Time literals are treated like date/time ones: one push of the stored value, with no
            // regard for the target type.
            networkOperations.Add(new PostfixOperation(OpCode.StackLoad, expression.Value, 1, expression.Line));
            return networkOperations;
        }

        internal NetworkOperationsCollection CompileUIntegerConstantExpression(IntegerExpression expression, NetworkOperationsCollection networkOperations, StType targetType)
        {
            // The test uses == against StType.Real, unlike the AreEquivalent checks elsewhere.
            // With a Real target, literal 3 is converted to 3.0f and emitted as that float's bit
            // pattern. With any other target the integer value is pushed unchanged.
            var value = (targetType == StType.Real)? LiteralToArgumentConverter.From((float)expression.Value): expression.Value;
            networkOperations.Add(new PostfixOperation(OpCode.StackLoad, value, 1, expression.Line));
            return networkOperations;
        }

        internal NetworkOperationsCollection CompileReadFromArrayIndex(ArrayIndexInvocationExpression aie, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations)
        {
            // The element count goes into the attribute of the emitted RsGet, next to the array's
            // first stack slot.
            var elementsCountInArray = _variableArrayRangeRepo.GetArraySizeByVariableName(aie.VariableName, programNetwork);
            // The stored position is shifted by the net number of values this collection has
            // pushed so far, so it stays correct mid-expression. For example, position 10 with
            // StackDelta 2 gives slot 12, truncated to ushort.
            var arrayFirstElementIndexOnStack = (ushort)(_stackLocatedVariableRepo.GetStackPosition(aie.VariableName, programNetwork) + networkOperations.StackDelta);

            var variableAttribute = new VariableAttribute(4, VariableParameterTypes.Untyped, elementsCountInArray);

            networkOperations.Add(new AttributedOperation(OpCode.RsGet, variableAttribute, arrayFirstElementIndexOnStack, 0, aie.Line));
            return networkOperations;
        }

        private NetworkOperationsCollection CompileBitAccessExpression(BitAccessExpression ba, ProgramEnvironment environment, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations)
        {
            // The value whose bit is read is always compiled with an Int target.
            Compile(ba.Child, environment, programNetwork, networkOperations, StType.Int);
            // The bit index must be a uint literal node. Any other expression makes this cast
            // throw InvalidCastException rather than a CompilationException.
            var bit = ((LiteralExpression<uint>)ba.Bit).Value;
            networkOperations.Add(new PostfixOperation(OpCode.StackLoad, bit, 1, ba.Line));
            // Extract consumes the value and the bit index and leaves one result, so the count is
            // -1.
            networkOperations.Add(new SimpleOperation(OpCode.Extract, -1, ba.Line));
            return networkOperations;
        }

        private NetworkOperationsCollection CompileArrayIndexInvocationExpression(ArrayIndexInvocationExpression aie, ProgramEnvironment environment, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations)
        {
            var arrayType = (ArrayType)aie.Variable.Type;
            // Single() requires exactly one index expression and throws otherwise. The index is
            // compiled with an Int target so integer literals stay integers.
            Compile(aie.InvocationExpressions.Single(), environment, programNetwork, networkOperations, StType.Int);
            // Normalization is emitted right after the index value and before the element access.
            // It is given the array's declared type, so the access operations see the adjusted
            // index.
            _normalizeArrayStartIndex.Normalize(networkOperations, arrayType, aie.Line);

            _compileVariableAccessService.CompileByArrayIndexExpression(aie, environment, programNetwork, networkOperations);

            return networkOperations;
        }

        private NetworkOperationsCollection CompileFunctionInvocation(FunctionInvocationExpression fe, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations)
        {
            // Functions come from the module environment, not the local one. An unknown name fails
            // with a formatted "not declared" message.
            IFunction func = _moduleEnvironment.GetFunction(fe.Name) ?? throw new CompilationException(Resources.ProgramError_FunctionIsNotDeclared.Format(fe.Name));

            // Arguments are pushed left to right, each compiled against the declared type of the
            // parameter at the same position. An Int parameter therefore gets integer opcodes, and
            // a Real one gets float literals and instructions.
            void CompileParameters(IExpression[] parametersExpressions)
            {
                for (var i = 0; i < parametersExpressions.Length; i++)
                {
                    IExpression pe = parametersExpressions[i];
                    Compile(pe, env, programNetwork, networkOperations, func.Arguments[i].Type);
                }
            }

            NetworkOperationsCollection CompilePredefinedFunction(IExpression[] parametersExpressions)
            {
                CompileParameters(parametersExpressions);

                // Predefined functions are inlined: after the arguments, the fixed operation
                // sequence supplied by the manager for this function is copied in as is.
                foreach (Operation o in PredefinedInlineFunctionsManager.GetFunctionOperations(func))
                {
                    networkOperations.Add(o);
                }

                return networkOperations;
            }

            NetworkOperationsCollection CompileUserFunction(FunctionInvocationExpression f, IExpression[] parametersExpressions)
            {
                // Slots for the return value are reserved with MultiPush before any argument is
                // pushed. This places the result below the arguments, where it remains once the
                // call pops them.
                int returnTypeStackSize = _calculateStack.CalculateByType(func.Type);
                networkOperations.Add(new PrefixOperation(OpCode.MultiPush, (ushort)returnTypeStackSize, returnTypeStackSize, f.Line));

                CompileParameters(parametersExpressions);

                // The callee's network is looked up by the invocation name after its arguments are
                // emitted. A missing network throws a CompilationException without a message.
                if (_programNetworkRepo.GetByStatementName(f.Name) is not ProgramNetwork target)
                {
                    throw new CompilationException();
                }

                // Records that this network calls the target, alongside emitting the Call.
                _programNetworkRepo.StoreNetworkToCall(target, programNetwork);
                // Call's count is minus the arguments' slot size. For example, a return type of 1
                // slot and two 1-slot arguments give MultiPush +1, loads +2 and Call -2, a net +1
                // that leaves just the result.
                networkOperations.Add(new PostfixOperation(OpCode.Call, (uint)target.Number, -_calculateStack.CalculateByVariables(func.Arguments), f.Line));

                return networkOperations;
            }

            // Children are materialized into an array once and indexed in step with
            // func.Arguments.
            return func.IsPredefined ?
                CompilePredefinedFunction(fe.Children.ToArray()) :
                CompileUserFunction(fe, fe.Children.ToArray());
        }

        private NetworkOperationsCollection CompileVariableExpression(VariableExpression ve, ProgramEnvironment env, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            // An unknown name throws here. Emission itself, including stack offsets, is done by
            // the variable access service.
            Variable v = env.GetVariable(ve.Name) ?? throw new CompilationException();
            _compileVariableAccessService.Compile(v, ve, networkOperations, programNetwork);
            return networkOperations;
        }

        private NetworkOperationsCollection CompileNegationExpression(NegationExpression ne, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType targetType)
        {
            // An integer target multiplies the operand by the integer -1; any other target compiles
            // the operand with a Real target, so integer literals are emitted as float bits, and
            // multiplies by float -1.0.
            bool isInteger = IsIntegerTargetType(targetType);
            Compile(ne.Expression, env, programNetwork, networkOperations, isInteger ? targetType : StType.Real);
            
            // uint.MaxValue is the 32-bit two's-complement pattern of -1, so the integer Mul
            // multiplies by -1.
            uint value = isInteger ? uint.MaxValue : LiteralToArgumentConverter.From(-1.0f);
            networkOperations.Add(new PostfixOperation(OpCode.StackLoad, value, 1, ne.Line));
            // Either multiply takes the operand and the constant and leaves one value, hence -1.
            networkOperations.Add(new SimpleOperation(isInteger ? OpCode.Mul : OpCode.FMul, -1, ne.Line));
            return networkOperations;
        }

        private NetworkOperationsCollection CompileGroupingExpression(GroupingExpression ge, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType targetType)
        {
            // Parentheses emit nothing of their own; the inner expression is compiled with the
            // same target type.
            Compile(ge.InnerExpression, env, programNetwork, networkOperations, targetType);
            return networkOperations;
        }

        private NetworkOperationsCollection CompileComparsionExpression(ComparsionBinaryExpression ce, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType targetType)
        {
            // Float comparison is chosen only when both operand types are equivalent to Real. A
            // mixed Int/Real comparison falls back to Int, so both sides are compiled with an Int
            // target and integer opcodes.
            bool isFloatExpression = StType.Real.AreEquivalent(ce.Left.Type) && StType.Real.AreEquivalent(ce.Right.Type);
            StType comparsionTargetType = isFloatExpression ? StType.Real : StType.Int;

            return ce switch
            {
                EqualityExpression e => CompileBinaryExpression(e, env, programNetwork, networkOperations, comparsionTargetType, t => isFloatExpression ? OpCode.FEq : OpCode.Eq),
                NotEqualityExpression e => CompileBinaryExpression(e, env, programNetwork, networkOperations, comparsionTargetType, _ => OpCode.NEq),
                GreaterThanExpression e => CompileBinaryExpression(e, env, programNetwork, networkOperations, comparsionTargetType, t => isFloatExpression ? OpCode.FGt : OpCode.Gt),
                LesserThanExpression e => CompileBinaryExpression(e, env, programNetwork, networkOperations, comparsionTargetType, t => isFloatExpression ? OpCode.FLt : OpCode.Lt),
                GreaterOrEqualsThanExpression e => CompileBinaryExpression(e, env, programNetwork, networkOperations, comparsionTargetType, t => isFloatExpression ? OpCode.FGe : OpCode.Ge),
                LesserOrEqualsThanExpression e => CompileBinaryExpression(e, env, programNetwork, networkOperations, comparsionTargetType, t => isFloatExpression ? OpCode.FLe : OpCode.Le),
                _ => throw new NotImplementedException($"{ce.GetType()}")
            };
        }

        /// <summary>
        /// And, Or and Xor compile both operands with a Bool target. Integer literals in them are
        /// pushed unchanged, and arithmetic inside them selects float opcodes, since Bool is not an
        /// integer target.
        /// </summary>
        private NetworkOperationsCollection CompileAndExpression(AndExpression ae, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations) =>
            CompileBinaryExpression(ae, env, programNetwork, networkOperations, StType.Bool, _ => OpCode.And);

        private NetworkOperationsCollection CompileOrExpression(OrExpression oe, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations) =>
            CompileBinaryExpression(oe, env, programNetwork, networkOperations, StType.Bool, _ => OpCode.Or);

        private NetworkOperationsCollection CompileXorExpression(XorExpression xe, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations) =>
            CompileBinaryExpression(xe, env, programNetwork, networkOperations, StType.Bool, _ => OpCode.Xor);

        private NetworkOperationsCollection CompileNotExpression(NotExpression ne, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations)
        {
            // Not has exactly one child; Single() throws on any other count.
            Compile(ne.Children.Single(), env, programNetwork, networkOperations, StType.Bool);
            // Not and FirstBit both carry a count of 0, each replacing the top value in place.
            networkOperations.Add(new SimpleOperation(OpCode.Not, 0, ne.Line));
            networkOperations.Add(new SimpleOperation(OpCode.FirstBit, 0, ne.Line));
            return networkOperations;
        }

        private NetworkOperationsCollection CompileBinaryExpression(BinaryExpression e, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType targetType, Func<StType, OpCode> opcodeSelectionFunc)
        {
            // Left is emitted before Right, so Right sits on top of the stack. Sub, Div and Mod
            // depend on this order for their operand roles.
            Compile(e.Left, env, programNetwork, networkOperations, targetType);
            Compile(e.Right, env, programNetwork, networkOperations, targetType);
            // The opcode depends on the target type handed down by the enclosing context, not on
            // the operand types. The same target is applied to both operands.
            var opCode = opcodeSelectionFunc(targetType);
            networkOperations.Add(new SimpleOperation(opCode, -1, e.Line));
            return networkOperations;
        }

        private NetworkOperationsCollection CompileAdditionExpression(AdditionExpression ae, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType targetType)
        {
            // Int and Time targets give Add, and any other target gives FAdd. The same rule drives
            // Sub, Mul and Div below through IsIntegerTargetType.
            OpCode SelectOpCode(StType st) => IsIntegerTargetType(st) ? OpCode.Add : OpCode.FAdd;
            return CompileBinaryExpression(ae, env, programNetwork, networkOperations, targetType, SelectOpCode);
        }

        private NetworkOperationsCollection CompileSubtractionExpression(SubtractionExpression se, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType targetType)
        {
            OpCode SelectOpCode(StType st) => IsIntegerTargetType(st) ? OpCode.Sub : OpCode.FSub;
            return CompileBinaryExpression(se, env, programNetwork, networkOperations, targetType, SelectOpCode);
        }

        private NetworkOperationsCollection CompileMultiplicationExpression(MultiplicationExpression me, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType targetType)
        {
            OpCode SelectOpCode(StType st) => IsIntegerTargetType(st) ? OpCode.Mul : OpCode.FMul;
            return CompileBinaryExpression(me, env, programNetwork, networkOperations, targetType, SelectOpCode);
        }

        private NetworkOperationsCollection CompileDivisionExpression(DivisionExpression de, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType targetType)
        {
            // An Int target gives integer Div. A Real or other non-integer target gives FDiv, with
            // integer literals in the operands emitted as float bits.
            OpCode SelectOpCode(StType st) => IsIntegerTargetType(st) ? OpCode.Div : OpCode.FDiv;
            return CompileBinaryExpression(de, env, programNetwork, networkOperations, targetType, SelectOpCode);
        }

        /// <summary>
        /// Int and Time values use the integer instructions; every other target type, including Bool and
        /// unknown types, selects the float instruction.
        /// </summary>
        private static bool IsIntegerTargetType(StType targetType) => StType.Int.AreEquivalent(targetType) || StType.Time.AreEquivalent(targetType);
        /// <summary>
        /// Mod is emitted for every target type, but the target still reaches both operands and so
        /// decides how integer literals inside them are encoded.
        /// </summary>
        private NetworkOperationsCollection CompileModExpression(ModuloExpression me, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType targetType) =>
            CompileBinaryExpression(me, env, programNetwork, networkOperations, targetType, _ => OpCode.Mod);

        /// <summary>
        /// The incoming target is discarded. Both operands are compiled as Real, so 2 ** 3 pushes
        /// the float bits of 2.0f and 3.0f before FPow.
        /// </summary>
        private NetworkOperationsCollection CompilePowerOfExpression(PowerOfExpression pe, ProgramEnvironment env, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations, StType _) =>
            CompileBinaryExpression(pe, env, programNetwork, networkOperations, StType.Real, _ => OpCode.FPow);

        private static NetworkOperationsCollection CompileFloatConstantExpression(FloatExpression expression, NetworkOperationsCollection networkOperations)
        {
            // The float is pushed as its bit pattern produced by the converter, taking one stack
            // slot.
            uint value = LiteralToArgumentConverter.From(expression.Value);
            networkOperations.Add(new PostfixOperation(OpCode.StackLoad, value, 1, expression.Line));
            return networkOperations;
        }

        private static NetworkOperationsCollection CompileBooleanConstantExpression(BooleanExpression expression, NetworkOperationsCollection networkOperations)
        {
            // The Boolean is converted by the bool overload of the same converter and pushed as
            // one slot.
            uint value = LiteralToArgumentConverter.From(expression.Value);
            networkOperations.Add(new PostfixOperation(OpCode.StackLoad, value, 1, expression.Line));
            return networkOperations;
        }

        private NetworkOperationsCollection CompileSystemConstantExpression(SystemConstantExpression expression, NetworkOperationsCollection networkOperations)
        {
            // Only float system constants are supported. A name that resolves to another constant
            // kind, or to nothing, reaches the CompilationException below.
            if (_moduleEnvironment.GetConstant(expression.ConstantFullName) is SystemFloatConstant fc)
            {
                uint value = LiteralToArgumentConverter.From(fc.Value);
                networkOperations.Add(new PostfixOperation(OpCode.StackLoad, value, 1, expression.Line));
                return networkOperations;
            }

            throw new CompilationException();
        }

        private NetworkOperationsCollection CompileFunctionBlockVariableAccessExpression(IdentifierVariableAccessByDotExpression expression, ProgramEnvironment environment, NetworkOperationsCollection networkOperations)
        {
            // No separate null check is needed: a missing variable is null, fails the type pattern
            // below, and throws a CompilationException.
            Variable v = environment.GetVariable(expression.IdentifierNameBeforeDot);

            if (v is not VariableAsFunctionBlockInstance fbInstance)
            {
                throw new CompilationException();
            }

            // The instance's type name selects the template that describes its inner variables.
            FunctionBlockTemplate blockTemplate = environment.GetFunctionBlockTemplate(fbInstance.Type.Name) ?? throw new CompilationException();

            // Inner names are matched case-insensitively with the invariant culture. No match
            // throws a CompilationException, while two case-insensitive matches make
            // SingleOrDefault throw InvalidOperationException.
            FunctionBlockTemplateVariable innerVariable = blockTemplate.GetAllGlobalVariables().OfType<FunctionBlockTemplateVariable>()
                .SingleOrDefault(item => string.Equals(item.Name, expression.VariableName, StringComparison.InvariantCultureIgnoreCase)) ?? throw new CompilationException();

            // Emission of the access through the instance is left entirely to the variable access
            // service, given the instance and the resolved inner variable.
            _compileVariableAccessService.CompileFunctionBlockVariableFromOutside(fbInstance, innerVariable, expression, networkOperations);
            return networkOperations;
        }

        private NetworkOperationsCollection CompileFunctionBlockArrayVariableElementAccessExpression(IdentifierArrayVariableAccessByDotExpression expression, ProgramEnvironment environment, ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations)
        {
            // The same instance, template and inner-variable checks as the plain member access
            // above are repeated before any index code is emitted.
            Variable v = environment.GetVariable(expression.IdentifierNameBeforeDot);

            if (v is not VariableAsFunctionBlockInstance functionBlockInstance)
            {
                throw new CompilationException();
            }

            FunctionBlockTemplate blockTemplate = environment.GetFunctionBlockTemplate(functionBlockInstance.Type.Name) ?? throw new CompilationException();

            FunctionBlockTemplateVariable innerVariable = blockTemplate.GetAllGlobalVariables().OfType<FunctionBlockTemplateVariable>()
                .SingleOrDefault(item => string.Equals(item.Name, expression.VariableName, StringComparison.InvariantCultureIgnoreCase)) ?? throw new CompilationException();

            // The index is emitted before the access operations, with an Int target. Single()
            // requires exactly one index expression.
            Compile(expression.InvocationExpressions.Single(), environment, programNetwork, networkOperations, StType.Int);
            // The inner variable's type is cast to ArrayType, so a non-array member throws
            // InvalidCastException. The cast array type is what the index normalization receives.
            _normalizeArrayStartIndex.Normalize(networkOperations, (ArrayType)innerVariable.Type, expression.Line);

            // The element read through the instance is emitted last, after the normalized index.
            _compileVariableAccessService.CompileFunctionBlockArrayVariableElementFromOutside(functionBlockInstance, innerVariable, expression, networkOperations);
            return networkOperations;
        }
    }
}
