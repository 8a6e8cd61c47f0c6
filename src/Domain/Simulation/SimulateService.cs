/*
 * Interprets compiled PCode for one function or function block instance, working against the
 * environment held in SimulationData. SimulateFunction and SimulateFunctionBlock set the network
 * pointer, network stack, outermost return cell and instance stack, then RunSingleNetwork calls
 * StepPCode until a handler reports Completed. StepPCode turns the code word at the program
 * counter into an OpCode and hands it to one handler. Each handler reads its operands from code
 * slots around the program counter, works on the value stack and moves the program counter itself.
 * Calls and returns push and pop networks, return cells, call depth, step counts and block
 * instances, so every call and its matching return must stay paired. Stack values are 32-bit
 * unsigned words, and REAL values travel as their raw float bit patterns.
 */
using Jalmenex.STLanguage.Domain.BoundaryObjects;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Compilation.Operations;
using Jalmenex.STLanguage.Properties;
using StParser.Parsers;
using StParser.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Simulation
{
	/// <summary>
	/// Holds no fields, so every run reads and writes only the SimulationData passed to it.
	/// </summary>
	public sealed class SimulateService : ISimulateService
	{
		/// <summary>
		/// Code words below this value are not operations and are stepped over. From this value up
		/// to OperationWithoutMaskMinCode, the OpCode is the word with its top bit cleared by
		/// OperationMask.
		/// </summary>
		private const uint BaseOperationCode = 32768U;

		/// <summary>
		/// Example: the word 32770 masks to OpCode value 2.
		/// </summary>
		private const uint OperationMask = 32767U;

		/// <summary>
		/// Words at or above this value are cast to OpCode unchanged. For example, 36608 stays
		/// 36608, while 36607 is masked to 3839.
		/// </summary>
		private const uint OperationWithoutMaskMinCode = 36608U;

		/// <summary>
		/// Width of one code slot in bytes. Every program counter step and operand offset in this
		/// class is a multiple of it.
		/// </summary>
		private const int InstructionSize = 2;

		/// <summary>
		/// The opcode slot plus a 32-bit operand. RsGet and RsPut also use it as the offset back to
		/// the array attribute word.
		/// </summary>
		private const int StackLoadInstructionSize = 6;

		private const int JumpNotInstructionSize = 6;

		private const int CallInstructionSize = 6;

		private const int Int32BitLength = 32;

		private const int Mask16Bit = 65535;

		private const int OpOffsetBitsCount = 16;

		/// <summary>
		/// CallFunctionBlockInvocation throws once the instance stack already holds this many
		/// entries. The count includes the root instance pushed by SimulateFunctionBlock.
		/// </summary>
		private const int FunctionBlockCallingStackMaxDepth = 8;

		/// <summary>
		/// Return cell placed under the outermost network. A return at call depth 0 drops the top
		/// cell and ends the run instead of jumping to any address.
		/// </summary>
		private const uint MainCallAddress = 4278124286U;

		/// <summary>
		/// Runs one function network to completion and returns its output cells as bytes. The cell
		/// count comes from the function's declared type through GetStackCellsForOutput, the same
		/// rule ReturnFunctionInvocation uses for nested calls.
		/// </summary>
		public IReadOnlyCollection<byte> SimulateFunction(SimulationData data, string sourceFileId)
		{
			var networkPointer = data.Environment.GetNetworkNumberBySourceFileId(sourceFileId);
			var outputCellsCount = GetStackCellsForOutput(data.Environment.GetFunctionTypeByNetworkNumber(networkPointer));
			data.Environment.NetworkPointer = networkPointer;
			data.Environment.NetworksStack.Push(networkPointer);
			// The run starts at the body index, so the code before it is not executed for the
			// outermost function. CallFunctionInvocation runs that code as a prologue for nested
			// calls; here InitializeFunctionVariables sets up the variables instead.
			data.Environment.ProgramCounter = data.Environment.GetFirstProgramBodyIndex();
			data.Environment.Stack.Push(new SimulationStackCallAdress(MainCallAddress));
			data.Environment.InitializeFunctionVariables(networkPointer);
			RunSingleNetwork(data);
			var result = new uint[outputCellsCount];
			// The stack top is the first output cell, as with every array on the stack, so the
			// first pop goes into result[0].
			for (var i = 0; i < outputCellsCount; i++)
			{
				result[i] = data.Environment.Stack.PopValue(data.Environment);
			}

			// Each cell takes four bytes in BitConverter's machine byte order. For example, a
			// single output of 1 on a little-endian host gives 01 00 00 00, and a 3-cell array
			// gives 12 bytes.
			var resultBytes = new byte[outputCellsCount * sizeof(uint)];
			for (var i = 0; i < outputCellsCount; i++)
			{
				Buffer.BlockCopy(BitConverter.GetBytes(result[i]), 0, resultBytes, i * sizeof(uint), sizeof(uint));
			}

			return resultBytes;
		}

		/// <summary>
		/// Runs one function block network for the given instance and returns nothing. The instance
		/// stack is cleared and seeded with this instance, so LoadI, SaveI and their array forms
		/// resolve to it, and it counts as the first entry against
		/// FunctionBlockCallingStackMaxDepth.
		/// </summary>
		public void SimulateFunctionBlock(SimulationData data, string sourceFileId, int functionBlockInstanceId)
		{
			var networkPointer = data.Environment.GetNetworkNumberBySourceFileId(sourceFileId);
			data.Environment.NetworkPointer = networkPointer;
			data.Environment.NetworksStack.Push(networkPointer);
			data.Environment.Stack.Push(new SimulationStackCallAdress(MainCallAddress));
			data.Environment.FbInstancesStack.Clear();
			data.Environment.FbInstancesStack.Push(functionBlockInstanceId);
			RunSingleNetwork(data);
		}

		/// <summary>
		/// Nested calls run inside this same loop, because Call and CallFb only redirect the
		/// program counter. Call handlers start a new step count and return handlers stop the last
		/// one. When the budget runs out, the run throws with the current unit name.
		/// </summary>
		private static void RunSingleNetwork(SimulationData data)
		{
			data.Environment.NetworkStepsCounter.StartCountNewNetworkSteps();
			var result = SimulationResult.InProgress;
			while (result != SimulationResult.Completed)
			{
				result = StepPCode(data);
				//защита от зацикливания
				if (!data.Environment.NetworkStepsCounter.TryDecreaseSteps())
				{
					throw new SimulationException(
						Resources.SimulationError_InfiniteLoop.Format(data.Environment.GetCurrentUnitName()));
				}
			}
		}

		/// <summary>
		/// Executes one instruction at the program counter and returns the handler's result. Each
		/// handler moves the program counter itself, including jumps and calls. Any OpCode without
		/// a case throws InvalidPCode.
		/// </summary>
		private static SimulationResult StepPCode(SimulationData data)
		{
			var code = data.Environment.GetCode(0);
			// Non-operation words advance by one slot and leave the stack unchanged.
			if (code < BaseOperationCode)
			{
				data.Environment.ProgramCounter += InstructionSize;
				return SimulationResult.InProgress;
			}

			var operationCode = (OpCode)(code >= OperationWithoutMaskMinCode
				? code
				: code & OperationMask);
			SimulationResult simulationResult;
			switch (operationCode)
			{
				case OpCode.Call:
					simulationResult = CallFunctionInvocation(data);
					break;
				case OpCode.CallFb:
					simulationResult = CallFunctionBlockInvocation(data);
					break;
				case OpCode.End:
					simulationResult = End();
					break;
				case OpCode.RetFunc:
					simulationResult = ReturnFunctionInvocation(data);
					break;
				case OpCode.RetFb:
					simulationResult = ReturnFunctionBlockInvocation(data);
					break;
				case OpCode.Enter:
					simulationResult = Enter(data);
					break;
				case OpCode.Exit:
					simulationResult = Exit(data);
					break;
				case OpCode.StackLoad:
					simulationResult = StackLoad(data);
					break;
				case OpCode.SPut:
					simulationResult = SPut(data);
					break;
				case OpCode.SGet:
					simulationResult = SGet(data);
					break;
				case OpCode.RsGet:
					simulationResult = RsGet(data);
					break;
				case OpCode.RsPut:
					simulationResult = RsPut(data);
					break;
				case OpCode.StackToStack:
					simulationResult = StackStack(data);
					break;
				case OpCode.MultiPush:
					simulationResult = MultiPush(data);
					break;
				case OpCode.MultiDrop:
					simulationResult = MultiDrop(data);
					break;
				case OpCode.Add:
					simulationResult = Add(data);
					break;
				case OpCode.Sub:
					simulationResult = Sub(data);
					break;
				case OpCode.Mul:
					simulationResult = Mul(data);
					break;
				case OpCode.Div:
					simulationResult = Div(data);
					break;
				case OpCode.Mod:
					simulationResult = Mod(data);
					break;
				case OpCode.FAdd:
					simulationResult = FAdd(data);
					break;
				case OpCode.FSub:
					simulationResult = FSub(data);
					break;
				case OpCode.FMul:
					simulationResult = FMul(data);
					break;
				case OpCode.FDiv:
					simulationResult = FDiv(data);
					break;
				case OpCode.FPow:
					simulationResult = FPow(data);
					break;
				case OpCode.FAbs:
					simulationResult = FAbs(data);
					break;
				case OpCode.Eq:
					simulationResult = Eq(data);
					break;
				case OpCode.NEq:
					simulationResult = Neq(data);
					break;
				case OpCode.Gt:
					simulationResult = Gt(data);
					break;
				case OpCode.Ge:
					simulationResult = Ge(data);
					break;
				case OpCode.Lt:
					simulationResult = Lt(data);
					break;
				case OpCode.Le:
					simulationResult = Le(data);
					break;
				case OpCode.FEq:
					simulationResult = Feq(data);
					break;
				case OpCode.FGt:
					simulationResult = Fgt(data);
					break;
				case OpCode.FGe:
					simulationResult = Fge(data);
					break;
				case OpCode.FLt:
					simulationResult = Flt(data);
					break;
				case OpCode.FLe:
					simulationResult = Fle(data);
					break;
				case OpCode.Sel:
					simulationResult = Sel(data);
					break;
				case OpCode.Swap:
					simulationResult = Swap(data);
					break;
				case OpCode.Dup:
					simulationResult = Dup(data);
					break;
				case OpCode.Drop:
					simulationResult = Drop(data);
					break;
				case OpCode.And:
					simulationResult = And(data);
					break;
				case OpCode.Or:
					simulationResult = Or(data);
					break;
				case OpCode.Xor:
					simulationResult = Xor(data);
					break;
				case OpCode.FirstBit:
					simulationResult = FirstBit(data);
					break;
				case OpCode.LShift:
					simulationResult = LShift(data);
					break;
				case OpCode.RShift:
					simulationResult = RShift(data);
					break;
				case OpCode.Not:
					simulationResult = Not(data);
					break;
				case OpCode.Extract:
					simulationResult = Extract(data);
					break;
				case OpCode.PutBit:
					simulationResult = PutBit(data);
					break;
				case OpCode.Code32:
					simulationResult = Code32(data);
					break;
				case OpCode.Decode32:
					simulationResult = Decode32(data);
					break;
				case OpCode.UlongToFloat:
					simulationResult = UIntToFloat(data);
					break;
				case OpCode.FloatToUlong:
					simulationResult = FloatToUInt(data);
					break;
				case OpCode.ToBit:
					simulationResult = ToBit(data);
					break;
				case OpCode.JumpNot:
					simulationResult = JumpNot(data);
					break;
				case OpCode.Goto:
					simulationResult = Goto(data);
					break;
				case OpCode.GetDateTime:
					simulationResult = GetDateTime(data);
					break;
				case OpCode.GetTime:
					simulationResult = GetTime(data);
					break;
				case OpCode.SaveI:
					simulationResult = SaveI(data);
					break;
				case OpCode.LoadI:
					simulationResult = LoadI(data);
					break;
				case OpCode.SaveIEx:
					simulationResult = SaveIEx(data);
					break;
				case OpCode.LoadIEx:
					simulationResult = LoadIEx(data);
					break;
				case OpCode.RLoadI:
					simulationResult = RLoadI(data);
					break;
				case OpCode.RSaveI:
					simulationResult = RSaveI(data);
					break;
				case OpCode.RLoadIEx:
					simulationResult = RLoadIEx(data);
					break;
				case OpCode.RSaveIEx:
					simulationResult = RSaveIEx(data);
					break;
				default:
					throw new SimulationException(Resources.SimulationError_InvalidPCode.Format(operationCode));
			}

			return simulationResult;
		}

		/// <summary>
		/// Moves N cells from under the return cell to above it, where N is the operand in the slot
		/// before the opcode. Example with N = 2 and the stack, top first, as RA, a, b: RA is
		/// popped and a, b go to the temporary stack. RA is pushed back, then b and a are pushed,
		/// so the stack reads a, b, RA in the original order. With N = 0 only the program counter
		/// moves.
		/// </summary>
		private static SimulationResult Enter(SimulationData data)
		{
			var variablesNumber = data.Environment.GetCode(-InstructionSize);
			if (variablesNumber > 0)
			{
				/*
				Перемещение переменных в стеке из верхней позиции наверх (для того чтобы обратиться к переменную по индексу)
				originStack top->   9
									8 <- 0
									7 <- 1
									6 <- 2
									Return Address <- stack top -> 3
				destinationStack top -> кол-во элементов в стеке будет равно начальному + кол-во переменных

									9
									8
									7
									6
				stack top ->        RA
				0
				1
				2
				 */
				var variablesStack = new Stack<SimulationStackCell>(variablesNumber);
				var returnAddress = data.Environment.Stack.Pop();
				for (var i = 0; i < variablesNumber; i++)
				{
					variablesStack.Push(data.Environment.Stack.Pop());
				}

				data.Environment.Stack.Push(returnAddress);
				for (var i = 0; i < variablesNumber; i++)
				{
					data.Environment.Stack.Push(variablesStack.Pop());
				}
			}

			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Inverse of Enter: the N cells on top go beneath the next cell. For example, a, b, RA
		/// becomes RA, a, b, which leaves the return cell on top for the return handlers.
		/// </summary>
		private static SimulationResult Exit(SimulationData data)
		{
			var variablesNumber = data.Environment.GetCode(-InstructionSize);
			if (variablesNumber > 0)
			{
				/*
				Перемещение переменных в стеке из верхней позиции в позицию для корректного возрата из
				вызванной функции(процедуры)

				originStack top->	Variables
									Return address
									Output values
				stack destination->	Return address
									Variables
									Output values
				 */
				var variablesStack = new Stack<SimulationStackCell>(variablesNumber);
				for (var i = 0; i < variablesNumber; i++)
				{
					variablesStack.Push(data.Environment.Stack.Pop());
				}

				var returnAddress = data.Environment.Stack.Pop();
				for (var i = 0; i < variablesNumber; i++)
				{
					data.Environment.Stack.Push(variablesStack.Pop());
				}

				data.Environment.Stack.Push(returnAddress);
			}

			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		#region Invocations

		/// <summary>
		/// At depth 0 there is no caller to resume, so the top cell is dropped and the run
		/// completes, leaving the outputs for SimulateFunction to pop. Otherwise the return cell
		/// must be on top, as Exit leaves it. The program counter is restored from that cell, and
		/// the outputs are popped and pushed back as constants in their original order.
		/// </summary>
		private static SimulationResult ReturnFunctionInvocation(SimulationData data)
		{
			if (data.Environment.CallDepth == 0)
			{
				data.Environment.Stack.Pop();
				return SimulationResult.Completed;
			}

			/*
			 * originStack stack top ->		Return Address
											Output value (might be array)
											Argument value 0
											...
											Argument value descriptor length
			 */
			var functionType = data.Environment.GetFunctionTypeByNetworkNumber(data.Environment.NetworkPointer);
			// Read while NetworkPointer still names the callee. After the network stack pop below,
			// it names the caller.
			var outputValueDescriptorLength = GetStackCellsForOutput(functionType);
			data.Environment.CallDepth -= 1;
			data.Environment.ProgramCounter = data.Environment.Stack.PopValue(data.Environment);
			var outputValue = new uint[outputValueDescriptorLength];
			for (var i = 0; i < outputValueDescriptorLength; i++)
			{
				outputValue[i] = data.Environment.Stack.PopValue(data.Environment);
			}

			// Pushing from the last index down puts outputValue[0] back on top. For example,
			// popped values 7, 8, 9 are pushed as 9, 8, 7, so 7 is on top again.
			for (var i = outputValueDescriptorLength - 1; i >= 0; i--)
			{
				data.Environment.Stack.Push(new SimulationStackConstant(outputValue[i]));
			}

			// Runs only after the output values have been read and pushed as constants. The
			// outputs therefore no longer depend on the callee's variables being removed here.
			data.Environment.RemoveVariablesByNetworkNumber(data.Environment.NetworkPointer);
			data.Environment.NetworksStack.Pop();
			data.Environment.NetworkPointer = data.Environment.NetworksStack.Peek();
			data.Environment.NetworkStepsCounter.StopCountLastNetworkSteps();

			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Returns 1 for scalars, and for arrays the sum of End - Start + 1 over the ranges. For
		/// example, one range 1..10 gives 10, and ranges 0..3 and 1..2 give 4 + 2 = 6.
		/// </summary>
		private static int GetStackCellsForOutput(StType stType)
		{
			return stType is ArrayType arrayType
				? arrayType.Ranges.Sum(arrayRange => arrayRange.End - arrayRange.Start + 1)
				: 1;
		}

		/// <summary>
		/// Enters the function network named by the operand at PC+2, with a return cell pointing
		/// past the 6-byte Call. The program counter is reset to 0 and StepPCode is called directly
		/// until it reaches the callee's first body index. The prologue therefore runs within this
		/// single step, and its instructions are not counted by RunSingleNetwork's loop. The
		/// callee's variables are then registered and initialized, and the main loop resumes at the
		/// body.
		/// </summary>
		private static SimulationResult CallFunctionInvocation(SimulationData data)
		{
			data.Environment.CallDepth += 1;
			data.Environment.NetworkPointer = data.Environment.GetCode(InstructionSize);
			data.Environment.NetworksStack.Push(data.Environment.NetworkPointer);
			data.Environment.NetworkStepsCounter.StartCountNewNetworkSteps();
			data.Environment.Stack.Push(new SimulationStackCallAdress(data.Environment.ProgramCounter + CallInstructionSize));
			// Read only after NetworkPointer has been switched to the callee.
			var firstNetworkBodyIndex = data.Environment.GetFirstProgramBodyIndex();
			/*
			 * Подготавливаем локальные переменные для генерируемых PCode команд внутри функции
			 *
			 * originStack stack top ->			2 <- 0
												3 <- 1
												. <- 2
												.
												.
			 */
			data.Environment.ProgramCounter = 0;
			while (data.Environment.ProgramCounter < firstNetworkBodyIndex)
			{
				/*
				Заводим локальные переменные в стек, по сути (кол-во локальных переменных) * 4Byte + 6Byte(StackLoad(0))
				После всех инструкций выделения памяти Enter перемещает те же 4Byte*(кол-во переменных) на позицию под
				return адресом
				 */
				StepPCode(data);
			}

			/*
			 * Заводим пользовательские переменные
			 *
			 * originStack stack top ->			2 <- 0
												3 <- 1
												. <- 2
												.
												.
			 */
			data.Environment.AddFunctionVariablesByNetworkNumber(data.Environment.NetworkPointer);
			data.Environment.InitializeFunctionVariables(data.Environment.NetworkPointer);

			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Enters a function block: the instance id is taken from the value stack, and the network
		/// number from the operand at PC+2. Pushing the instance makes LoadI and SaveI inside the
		/// block address it. Unlike a function call, no prologue runs here; the program counter is
		/// set to 0 and the main loop executes the block from its first word.
		/// </summary>
		private static SimulationResult CallFunctionBlockInvocation(SimulationData data)
		{
			data.Environment.CallDepth += 1;
			// Popped before the depth check and before the return cell is pushed, so the id must
			// be the top cell when CallFb executes.
			var instanceId = (int) data.Environment.Stack.PopValue(data.Environment);
			if (data.Environment.FbInstancesStack.Count >= FunctionBlockCallingStackMaxDepth)
			{
				throw new SimulationException(Resources.FbInvocationNestingExceededAllowedValues);
			}

			data.Environment.FbInstancesStack.Push(instanceId);
			//Кладем адрес возврата в вызывающую сеть
			data.Environment.Stack.Push(
				new SimulationStackCallAdress(data.Environment.ProgramCounter + CallInstructionSize));
			data.Environment.NetworkPointer = data.Environment.GetCode(InstructionSize);
			data.Environment.NetworksStack.Push(data.Environment.NetworkPointer);
			data.Environment.NetworkStepsCounter.StartCountNewNetworkSteps();
			data.Environment.ProgramCounter = 0;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Mirror of CallFunctionBlockInvocation: it restores the program counter from the return
		/// cell on top, then pops the network and instance stacks. No output cells are moved,
		/// unlike ReturnFunctionInvocation. At depth 0 it ends the run the same way.
		/// </summary>
		private static SimulationResult ReturnFunctionBlockInvocation(SimulationData data)
		{
			if (data.Environment.CallDepth == 0)
			{
				data.Environment.Stack.Pop();
				return SimulationResult.Completed;
			}

			data.Environment.CallDepth -= 1;
			data.Environment.ProgramCounter = data.Environment.Stack.PopValue(data.Environment);
			data.Environment.NetworksStack.Pop();
			data.Environment.NetworkPointer = data.Environment.NetworksStack.Peek();
			data.Environment.NetworkStepsCounter.StopCountLastNetworkSteps();
			data.Environment.FbInstancesStack.Pop();
			return SimulationResult.InProgress;
		}

		#endregion Invocations

		/// <summary>
		/// Ends the run without touching the program counter or the stack.
		/// </summary>
		private static SimulationResult End() => SimulationResult.Completed;

		/// <summary>
		/// Pushes the 32-bit operand that follows the opcode slot and skips all six bytes.
		/// </summary>
		private static SimulationResult StackLoad(SimulationData data)
		{
			var value = data.Environment.GetCode32(InstructionSize);
			data.Environment.Stack.Push(new SimulationStackConstant(value));
			data.Environment.ProgramCounter += StackLoadInstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// The operand at PC-2 is a stack index counted before the value is popped, so the write
		/// goes to index - 1. For example, operand 3 targets the cell at index 2 once the computed
		/// value is removed. An operand of 0 skips both the pop and the write.
		/// </summary>
		private static SimulationResult SPut(SimulationData data)
		{
			var variableCellIndex = data.Environment.GetCode(-InstructionSize);

			if (variableCellIndex > 0)
			{
				/*
				Сетевые переменные по соглашению хранятся в стеке с индексом 0, т.к. фиксированно уже в
				начале 2 в стеке для возврата результата Call/CallFb. Выше по стеку следуют параметры,
				затем локальные переменные.

				В команду записи передается индекс элемента в стеке.

				Перед командой записи расчитывается выражение, которое генерируется в стек следом, затем
				вызывается запись.
				 */
				var calculationResult = data.Environment.Stack.PopValue(data.Environment);
				UpdateStackCellValue(
					data.Environment.Stack.GetElementByIndex(variableCellIndex - 1),
					data,
					calculationResult);
			}

			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Nothing is popped first, so the operand indexes the stack as it is; index 0 copies the
		/// top. The pushed cell is a constant copy, so later writes to the variable do not change
		/// it.
		/// </summary>
		private static SimulationResult SGet(SimulationData data)
		{
			var variableCellIndex = data.Environment.GetCode(-InstructionSize);
			/*
			Чтение всегда в конец стека
			 */
			var stackCell = data.Environment.Stack.GetElementByIndex(variableCellIndex);
			var value = data.Environment.Stack.GetStackCellValue(stackCell, data.Environment);
			data.Environment.Stack.Push(new SimulationStackConstant(value));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// The array attribute is at PC-6 and the base index at PC-2. The element index is popped,
		/// which shifts every cell by one, so the target is base + item - 1.
		/// </summary>
		private static SimulationResult RsGet(SimulationData data)
		{
			var arrayVariableAttribute = data.Environment.GetCode32(-StackLoadInstructionSize);
			var arrayBaseCellIndex = data.Environment.GetCode(-InstructionSize);
			var arraySize = VariableAttribute.GetArraySize(arrayVariableAttribute);
			/*
			• Сетевые переменные по соглашению хранятся в стеке с индексом 0, выше по стеку следуют параметры,
			затем локальные переменные.

			• В команду чтения передается индекс левого элемента массива в стеке, кроме того к этому индексу в
			run-time всегда добавляется значение SIZE. При этом, как только будет вычислено окончательное значение
			индекса, пользуясь свойствами массива, можно будет найти правого родителя для любого его (массива) элемента.

			• Перед командой чтения вычисляется выражение для индекса, которое генерируется в стек следом, затем
			вызывается чтение.
			 */
			var itemIndex = data.Environment.Stack.PopValue(data.Environment);
			// itemIndex is unsigned, so only the upper bound and a zero target need checking, and
			// the int plus uint sum is a long that cannot wrap. Example: base 4 with item 2 reads
			// cell 5, and with array size 3, item 3 throws.
			if (arrayBaseCellIndex + itemIndex == 0 || itemIndex >= arraySize)
			{
				throw new SimulationException(
					Resources.SimulationError_ArrayIndexOutOfRange.Format(data.Environment.GetCurrentUnitName()));
			}

			var stackCellIndex = Convert.ToInt32(arrayBaseCellIndex + itemIndex - 1);
			var stackCell = data.Environment.Stack.GetElementByIndex(stackCellIndex);
			var stackCellValue = data.Environment.Stack.GetStackCellValue(stackCell, data.Environment);
			data.Environment.Stack.Push(new SimulationStackConstant(stackCellValue));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Pops the value first, then the element index beneath it. The base operand is reduced by
		/// 2 to match the two removed cells, as RsGet subtracts 1 for its single pop. Example:
		/// operand 7 with item 1 writes cell 6, while operand 1 with item 0 gives -1 and throws.
		/// </summary>
		private static SimulationResult RsPut(SimulationData data)
		{
			var simulationValue = data.Environment.Stack.PopValue(data.Environment);
			var itemIndex = data.Environment.Stack.PopValue(data.Environment);
			var arrayVariableAttribute = data.Environment.GetCode32(-StackLoadInstructionSize);
			var arraySize = VariableAttribute.GetArraySize(arrayVariableAttribute);
			var arrayBaseCellIndex = data.Environment.GetCode(-InstructionSize) - InstructionSize;
			if (arrayBaseCellIndex + (long) itemIndex < 0 || itemIndex >= arraySize)
			{
				throw new SimulationException(
					Resources.SimulationError_ArrayIndexOutOfRange.Format(data.Environment.GetCurrentUnitName()));
			}

			var stackCell = data.Environment.Stack.GetElementByIndex(Convert.ToInt32(arrayBaseCellIndex + itemIndex));
			UpdateStackCellValue(stackCell, data, simulationValue);
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Reads three operands: the source index at PC-6, the destination index at PC-4 and the
		/// cell count at PC-2.
		/// </summary>
		private static SimulationResult StackStack(SimulationData data)
		{
			var sourceCellIndex = data.Environment.GetCode(-StackLoadInstructionSize);
			var destinationCellIndex = data.Environment.GetCode(-(InstructionSize * 2));
			var cellsToCopyCount = data.Environment.GetCode(-InstructionSize);

			// Reads every source value before any pop, because popping shifts every index. It then
			// drops the top destinationCellIndex cells and pushes the copies so the first source
			// cell ends on top. Example: with source 4, destination 2 and count 2, it reads a from
			// cell 4 and b from cell 5. It drops two cells and pushes b then a, leaving a at index
			// 0 and b at 1.
			void ReplaceConstantCells()
			{
				var copiedCells =
					new Stack<SimulationStackCell>(cellsToCopyCount);
				for (var i = sourceCellIndex; i < sourceCellIndex + cellsToCopyCount; i++)
				{
					var cell = data.Environment.Stack.GetElementByIndex(i);
					var value = data.Environment.Stack.GetStackCellValue(cell, data.Environment);
					copiedCells.Push(new SimulationStackConstant(value));
				}

				//расчитаем новый стек, который содержит все ячейки кроме верхней и пустые ячейки вместо возвращаемых
				for (var i = 0; i < destinationCellIndex; i++)
				{
					data.Environment.Stack.Pop();
				}

				for (var i = 0; i < cellsToCopyCount; i++)
				{
					data.Environment.Stack.Push(copiedCells.Pop());
				}
			}

			// Copies value by value without changing the stack's shape. Each destination must be a
			// variable or array element cell, or UpdateStackCellValue throws; a count of 0 does
			// nothing.
			void UpdateArrayElementValues()
			{
				for (var i = 0; i < cellsToCopyCount; i++)
				{
					var sourceCell =
						data.Environment.Stack.GetElementByIndex(sourceCellIndex + i);
					var value = data.Environment.Stack.GetStackCellValue(sourceCell, data.Environment);
					var destinationCell =
						data.Environment.Stack.GetElementByIndex(destinationCellIndex + i);
					UpdateStackCellValue(destinationCell, data, value);
				}
			}

			// Only the first source cell decides the mode: a variable is loaded into the reserved
			// top cells, and computed values are stored into the variable at the destination.
			if (IsCellVariable(data.Environment.Stack.GetElementByIndex(sourceCellIndex)))
			{
				ReplaceConstantCells();
			}
			else
			{
				UpdateArrayElementValues();
			}

			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Pushes N zero constants on top; N = 0 only advances the program counter.
		/// </summary>
		private static SimulationResult MultiPush(SimulationData data)
		{
			var amount = data.Environment.GetCode(-InstructionSize);
			for (var i = 0; i < amount; i++)
			{
				data.Environment.Stack.Push(new SimulationStackConstant(0));
			}

			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Discards the top N cells of any kind, including variable cells, without reading their
		/// values.
		/// </summary>
		private static SimulationResult MultiDrop(SimulationData data)
		{
			var amount = data.Environment.GetCode(-InstructionSize);
			for (var i = 0; i < amount; i++)
			{
				data.Environment.Stack.Pop();
			}

			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Pops the top value (right), then left, then the condition beneath them. A nonzero
		/// condition yields the top value: top first, 20, 10, 1 gives 20, and a condition of 0
		/// gives 10.
		/// </summary>
		private static SimulationResult Sel(SimulationData data)
		{
			var rightValue = data.Environment.Stack.PopValue(data.Environment);
			var leftValue = data.Environment.Stack.PopValue(data.Environment);
			var condition = Convert.ToBoolean(data.Environment.Stack.PopValue(data.Environment));
			var result = condition ? rightValue : leftValue;
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Two constant cells, where call-address cells also count as constant, are swapped as
		/// cells. When the lower cell is a variable, values are exchanged instead, so each cell
		/// keeps its variable binding. A variable top receives the lower value through
		/// UpdateStackCellValue, a constant top is replaced by a constant holding that value, and
		/// the lower variable then takes the old top value. Both values are read before either
		/// write.
		/// </summary>
		private static SimulationResult Swap(SimulationData data)
		{
			var topCell = data.Environment.Stack.Peek();
			var secondFromTopCell = data.Environment.Stack.GetElementByIndex(1);
			if (IsCellConstant(topCell) && IsCellConstant(secondFromTopCell))
			{
				topCell = data.Environment.Stack.Pop();
				secondFromTopCell = data.Environment.Stack.Pop();
				data.Environment.Stack.Push(topCell);
				data.Environment.Stack.Push(secondFromTopCell);
			}
			else if (IsCellVariable(secondFromTopCell))
			{
				var topCellValue = data.Environment.Stack.GetStackCellValue(topCell, data.Environment);
				var secondFromTopValue = data.Environment.Stack.GetStackCellValue(secondFromTopCell, data.Environment);
				if (IsCellVariable(topCell))
				{
					UpdateStackCellValue(topCell, data, secondFromTopValue);
				}
				else
				{
					data.Environment.Stack.Pop();
					data.Environment.Stack.Push(new SimulationStackConstant(secondFromTopValue));
				}

				UpdateStackCellValue(secondFromTopCell, data, topCellValue);
			}

			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Pushes the value, not the cell, so duplicating a variable cell gives a constant that
		/// later writes to the variable do not reach.
		/// </summary>
		private static SimulationResult Dup(SimulationData data)
		{
			var valueTop = data.Environment.Stack.GetStackCellValue(data.Environment.Stack.Peek(), data.Environment);
			data.Environment.Stack.Push(new SimulationStackConstant(valueTop));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		private static SimulationResult Drop(SimulationData data)
		{
			data.Environment.Stack.Pop();
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// The top cell is the right operand, so pushing 10 then 3 and running Sub gives 7. Unless
		/// the build enables overflow checking, results wrap modulo 2^32, so 1 - 2 gives
		/// 4294967295.
		/// </summary>
		private static SimulationResult Add(SimulationData data) => UintMathOperation(data, (left, right) => left + right);

		private static SimulationResult Sub(SimulationData data) => UintMathOperation(data, (left, right) => left - right);

		private static SimulationResult Mul(SimulationData data) => UintMathOperation(data, (left, right) => left * right);

		/// <summary>
		/// A zero divisor yields 0 instead of throwing, so both 7 / 0 and 7 % 0 push 0.
		/// </summary>
		private static SimulationResult Div(SimulationData data) =>
			UintMathOperation(data, (left, right) => right != 0 ? left / right : 0);

		private static SimulationResult Mod(SimulationData data) =>
			UintMathOperation(data, (left, right) => right != 0 ? left % right : 0);

		private static SimulationResult UintMathOperation(SimulationData data, Func<uint, uint, uint> operation)
		{
			var right = data.Environment.Stack.PopValue(data.Environment);
			var left = data.Environment.Stack.PopValue(data.Environment);
			var result = operation(left, right);
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		private static SimulationResult FAdd(SimulationData data)
		{
			return FloatMathOperation(data, (left, right) => left + right);
		}

		private static SimulationResult FSub(SimulationData data)
		{
			return FloatMathOperation(data, (left, right) => left - right);
		}

		private static SimulationResult FMul(SimulationData data)
		{
			return FloatMathOperation(data, (left, right) => left * right);
		}

		/// <summary>
		/// Computed in double and then narrowed to float.
		/// </summary>
		private static SimulationResult FPow(SimulationData data)
		{
			return FloatMathOperation(data, (left, right) => (float) Math.Pow(left, right));
		}

		/// <summary>
		/// A zero divisor, including -0.0, which compares equal to 0, yields 0 rather than an
		/// infinity.
		/// </summary>
		private static SimulationResult FDiv(SimulationData data)
		{
			return FloatMathOperation(data, (left, right) => right != 0 ? left / right : 0);
		}

		/// <summary>
		/// Operands and result are raw IEEE-754 bit patterns. For example, 1065353216 reads as
		/// 1.0f, and adding two such cells pushes 1073741824, which is 2.0f.
		/// </summary>
		private static SimulationResult FloatMathOperation(SimulationData data, Func<float, float, float> operation)
		{
			var right = UIntToReal(data.Environment.Stack.PopValue(data.Environment));
			var left = UIntToReal(data.Environment.Stack.PopValue(data.Environment));
			var result = operation(left, right);
			var resultRepr = RealToUInt(result);
			data.Environment.Stack.Push(new SimulationStackConstant(resultRepr));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Reinterprets the bits without numeric conversion, unlike UIntToFloat, which converts the
		/// number.
		/// </summary>
		private static float UIntToReal(uint value)
		{
			return BitConverter.ToSingle(BitConverter.GetBytes(value), 0);
		}

		private static uint RealToUInt(float value)
		{
			return BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
		}

		/// <summary>
		/// Only the sign changes, so -2.5f becomes 2.5f; the value stays in float bit form.
		/// </summary>
		private static SimulationResult FAbs(SimulationData data)
		{
			var simulationValue = UIntToReal(data.Environment.Stack.PopValue(data.Environment));
			var result = RealToUInt(Math.Abs(simulationValue));
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Takes the time from SimulationData rather than reading a clock here, and encodes it with
		/// UnixDateTimeSince2000Converter.
		/// </summary>
		private static SimulationResult GetDateTime(SimulationData data)
		{
			var dateTimeUint = UnixDateTimeSince2000Converter.Instance.ConvertFrom(data.CurrentDateTime);
			data.Environment.Stack.Push(new SimulationStackConstant(dateTimeUint));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Pushes SimulationData.CurrentTime unchanged.
		/// </summary>
		private static SimulationResult GetTime(SimulationData data)
		{
			data.Environment.Stack.Push(new SimulationStackConstant(data.CurrentTime));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		private static SimulationResult Eq(SimulationData data) =>
			UintComparisionOperation(data, (left, right) => left == right);

		private static SimulationResult Neq(SimulationData data) =>
			UintComparisionOperation(data, (left, right) => left != right);

		private static SimulationResult Gt(SimulationData data) =>
			UintComparisionOperation(data, (left, right) => left > right);

		private static SimulationResult Ge(SimulationData data) =>
			UintComparisionOperation(data, (left, right) => left >= right);

		private static SimulationResult Lt(SimulationData data) =>
			UintComparisionOperation(data, (left, right) => left < right);

		private static SimulationResult Le(SimulationData data) =>
			UintComparisionOperation(data, (left, right) => left <= right);

		/// <summary>
		/// Pushes 1 for true and 0 for false. Comparisons are unsigned, so 4294967295 &gt; 1 is
		/// true, although that word is -1 when read as an int.
		/// </summary>
		private static SimulationResult UintComparisionOperation(SimulationData data, Func<uint, uint, bool> operation)
		{
			var right = data.Environment.Stack.PopValue(data.Environment);
			var left = data.Environment.Stack.PopValue(data.Environment);
			var comparisionResult = operation.Invoke(left, right);
			var result = Convert.ToUInt32(comparisionResult);
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		private static SimulationResult Feq(SimulationData data) =>
			FloatComparisionOperation(data, (left, right) => left == right);

		private static SimulationResult Fgt(SimulationData data) =>
			FloatComparisionOperation(data, (left, right) => left > right);

		private static SimulationResult Fge(SimulationData data) =>
			FloatComparisionOperation(data, (left, right) => left >= right);

		private static SimulationResult Flt(SimulationData data) =>
			FloatComparisionOperation(data, (left, right) => left < right);

		private static SimulationResult Fle(SimulationData data) =>
			FloatComparisionOperation(data, (left, right) => left <= right);

		/// <summary>
		/// Compares the bit patterns as floats. Any comparison with NaN is false, so Feq of NaN and
		/// NaN pushes 0.
		/// </summary>
		private static SimulationResult FloatComparisionOperation(SimulationData data, Func<float, float, bool> operation)
		{
			var right = UIntToReal(data.Environment.Stack.PopValue(data.Environment));
			var left = UIntToReal(data.Environment.Stack.PopValue(data.Environment));
			var comparisionResult = operation.Invoke(left, right);
			var result = Convert.ToUInt32(comparisionResult);
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		private static SimulationResult Or(SimulationData data) => BooleanOperation(data, (left, right) => left | right);

		private static SimulationResult And(SimulationData data) => BooleanOperation(data, (left, right) => left & right);

		private static SimulationResult Xor(SimulationData data) => BooleanOperation(data, (left, right) => left ^ right);

		/// <summary>
		/// Logical, not bitwise: any nonzero word is true. For example, And of 2 and 4 pushes 1,
		/// where a bitwise and would give 0.
		/// </summary>
		private static SimulationResult BooleanOperation(SimulationData data, Func<bool, bool, bool> operation)
		{
			var right = Convert.ToBoolean(data.Environment.Stack.PopValue(data.Environment));
			var left = Convert.ToBoolean(data.Environment.Stack.PopValue(data.Environment));
			var comparisionResult = operation.Invoke(left, right);
			var result = Convert.ToUInt32(comparisionResult);
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Keeps only bit 0, so 6 gives 0 and 7 gives 1.
		/// </summary>
		private static SimulationResult FirstBit(SimulationData data)
		{
			var value = data.Environment.Stack.PopValue(data.Environment);
			var result = value & 1;
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// The shift count is popped first because it was pushed last. C# masks a uint shift count
		/// to five bits, so counts of 32 or more are caught here and give 0; for example, 1
		/// &lt;&lt; 32 pushes 0, not 1. Convert.ToInt32 throws OverflowException for counts above
		/// int.MaxValue.
		/// </summary>
		private static SimulationResult LShift(SimulationData data)
		{
			var rightValue = Convert.ToInt32(data.Environment.Stack.PopValue(data.Environment));
			var leftValue = data.Environment.Stack.PopValue(data.Environment);
			var result = rightValue < Int32BitLength ? leftValue << rightValue : 0U;
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Same count handling as LShift; a count of 32 or more pushes 0.
		/// </summary>
		private static SimulationResult RShift(SimulationData data)
		{
			var rightValue = Convert.ToInt32(data.Environment.Stack.PopValue(data.Environment));
			var leftValue = data.Environment.Stack.PopValue(data.Environment);
			var result = rightValue < Int32BitLength ? leftValue >> rightValue : 0U;
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Complements all 32 bits, so 0 becomes 4294967295 and a boolean 1 becomes 4294967294, not
		/// 0.
		/// </summary>
		private static SimulationResult Not(SimulationData data)
		{
			var stackValue = data.Environment.Stack.PopValue(data.Environment);
			var result = ~stackValue;
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Shift binds tighter than &amp;, so this computes (left &gt;&gt; right) &amp; 1, the bit
		/// at position right. For example, left 5 with right 2 gives 1. The language takes the
		/// shift count modulo 32, so 34 reads bit 2.
		/// </summary>
		private static SimulationResult Extract(SimulationData data)
		{
			var rightValue = Convert.ToInt32(data.Environment.Stack.PopValue(data.Environment));
			var leftValue = data.Environment.Stack.PopValue(data.Environment);
			var result = 1 & leftValue >> rightValue;
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Pops the bit value from the top, then the bit number, then the target word. Only the low
		/// bit of the value and the low five bits of the number are used. Example: word 10 (binary
		/// 1010), bit number 1 and bit value 0 give 8, while bit value 1 with bit number 0 gives
		/// 11.
		/// </summary>
		private static SimulationResult PutBit(SimulationData data)
		{
			var bitValue = Convert.ToInt32(data.Environment.Stack.PopValue(data.Environment) & 1);
			var bitNumber = Convert.ToInt32(data.Environment.Stack.PopValue(data.Environment) & 31);
			var value = data.Environment.Stack.PopValue(data.Environment);
			// The int mask turns the and into a long operation, which Convert.ToUInt32 narrows
			// back. The result fits because the uint operand has no bits above 31.
			var result = bitValue == 0
				? Convert.ToUInt32(value & ~(1 << bitNumber))
				: value | (1U << bitNumber);
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Pushes a single set bit at the popped position. Values above int.MaxValue lose 2^31,
		/// which leaves the low five bits unchanged, and C# masks the shift to those bits, so 3
		/// gives 8 and 35 also gives 8.
		/// </summary>
		private static SimulationResult Decode32(SimulationData data)
		{
			var stackValue = data.Environment.Stack.PopValue(data.Environment);
			var shiftCount = stackValue <= int.MaxValue ? (int) stackValue : (int) ((long) stackValue - int.MaxValue - 1L);
			var result = 1U << shiftCount;
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Pushes the index of the highest set bit. The loop runs at least once, so 0 and 1 both
		/// give 0. For example, 8 shifts four times before reaching 0, so bitCount is 4 and the
		/// result is 3.
		/// </summary>
		private static SimulationResult Code32(SimulationData data)
		{
			var remainingValue = data.Environment.Stack.PopValue(data.Environment);
			var bitCount = 0U;
			do
			{
				++bitCount;
				remainingValue >>= 1;
			} while (remainingValue > 0U);

			var result = bitCount - 1U;
			data.Environment.Stack.Push(new SimulationStackConstant(result));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Converts the number, then stores its float bits. Float keeps 24 significant bits, so
		/// 16777217 becomes 16777216.0f.
		/// </summary>
		private static SimulationResult UIntToFloat(SimulationData data)
		{
			var value = RealToUInt(
				Convert.ToSingle(data.Environment.Stack.PopValue(data.Environment)));
			data.Environment.Stack.Push(new SimulationStackConstant(value));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Reads the bits as a float, then clamps: negatives give 0, values above uint.MaxValue
		/// give uint.MaxValue, and others truncate toward zero. For example, 3.7f gives 3 and -0.5f
		/// gives 0.
		/// </summary>
		private static SimulationResult FloatToUInt(SimulationData data)
		{
			uint ConvertToUint(float valueAsFloat)
			{
				uint result;
				if (valueAsFloat < 0)
					result = 0U;
				else if (valueAsFloat > uint.MaxValue)
					result = uint.MaxValue;
				else
					result = (uint) valueAsFloat;
				return result;
			}

			var value = ConvertToUint(UIntToReal(data.Environment.Stack.PopValue(data.Environment)));
			data.Environment.Stack.Push(new SimulationStackConstant(value));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Turns any nonzero word into 1 and leaves 0 as 0.
		/// </summary>
		private static SimulationResult ToBit(SimulationData data)
		{
			var value = Convert.ToUInt32(data.Environment.Stack.PopValue(data.Environment) != 0U);
			data.Environment.Stack.Push(new SimulationStackConstant(value));
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Pops the condition: zero jumps, and nonzero falls through past the 6-byte instruction.
		/// The target is the upper 16 bits of the 32-bit operand read at PC+2 and is set as an
		/// absolute program counter. For example, operand 0x00400000 jumps to 64.
		/// </summary>
		private static SimulationResult JumpNot(SimulationData data)
		{
			bool ShouldJump()
			{
				var stackValueAsUint = data.Environment.Stack.PopValue(data.Environment);
				return !Convert.ToBoolean(stackValueAsUint);
			}

			if (ShouldJump())
			{
				var code32 = data.Environment.GetCode32(InstructionSize);
				data.Environment.ProgramCounter = (code32 >> OpOffsetBitsCount) & Mask16Bit;
			}
			else
			{
				data.Environment.ProgramCounter += JumpNotInstructionSize;
			}

			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Decodes the target as JumpNot does, but always jumps and pops nothing.
		/// </summary>
		private static SimulationResult Goto(SimulationData data)
		{
			var code32 = data.Environment.GetCode32(InstructionSize);
			data.Environment.ProgramCounter = (code32 >> OpOffsetBitsCount) & Mask16Bit;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Finds a block variable by the id in the slot before the opcode and the instance on top
		/// of the instance stack, which is the block currently executing. The variable pushes its
		/// own value onto the stack.
		/// </summary>
		private static SimulationResult LoadI(SimulationData data)
		{
			var variableId = data.Environment.GetCode(-InstructionSize);
			var localFbInstanceId = data.Environment.FbInstancesStack.Peek();
			var variableIdentificator =
				new FbVariableIdentificator(variableId, localFbInstanceId);
			var fbVariable =
				data.Environment.GetFbVariableByIdentifier(variableIdentificator);
			fbVariable.PushValueToStack(data.Environment.Stack);
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Uses the same lookup as LoadI; the variable then takes its new value from the value
		/// stack itself.
		/// </summary>
		private static SimulationResult SaveI(SimulationData data)
		{
			var variableId = data.Environment.GetCode(-InstructionSize);
			var localFbInstanceId = data.Environment.FbInstancesStack.Peek();
			var variableIdentificator =
				new FbVariableIdentificator(variableId, localFbInstanceId);
			var fbVariable =
				data.Environment.GetFbVariableByIdentifier(variableIdentificator);
			fbVariable.UpdateValueFromStack(data.Environment);
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Takes the instance id from the value stack instead of the instance stack, so any
		/// instance's variable can be read. The id is popped before the variable pushes its value.
		/// </summary>
		private static SimulationResult LoadIEx(SimulationData data)
		{
			var variableId = data.Environment.GetCode(-InstructionSize);
			var fbInstanceId = (int) data.Environment.Stack.PopValue(data.Environment);
			var variableIdentificator =
				new FbVariableIdentificator(variableId, fbInstanceId);
			var fbVariable =
				data.Environment.GetFbVariableByIdentifier(variableIdentificator);
			fbVariable.PushValueToStack(data.Environment.Stack);
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// The instance id must be on top, above the value to store, because it is popped before
		/// UpdateValueFromStack runs.
		/// </summary>
		private static SimulationResult SaveIEx(SimulationData data)
		{
			var variableId = data.Environment.GetCode(-InstructionSize);
			var fbInstanceId = (int) data.Environment.Stack.PopValue(data.Environment);
			var variableIdentificator =
				new FbVariableIdentificator(variableId, fbInstanceId);
			var fbVariable =
				data.Environment.GetFbVariableByIdentifier(variableIdentificator);
			fbVariable.UpdateValueFromStack(data.Environment);
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Array form of LoadI: a non-array variable throws InvalidOperationException. The element
		/// index is popped from the value stack and cast to int.
		/// </summary>
		private static SimulationResult RLoadI(SimulationData data)
		{
			var variableId = data.Environment.GetCode(-InstructionSize);
			var localFbInstanceId = data.Environment.FbInstancesStack.Peek();
			var variableIdentificator =
				new FbVariableIdentificator(variableId, localFbInstanceId);
			var arrayVariable =
				data.Environment.GetFbVariableByIdentifier(variableIdentificator) as
					SimulationFunctionBlockArrayVariable;
			if (arrayVariable == null)
			{
				throw new InvalidOperationException();
			}

			var index = data.Environment.Stack.PopValue(data.Environment);
			arrayVariable.PushValueToStackByIndex(data.Environment.Stack, (int) index);
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// The index and value stay on the stack for UpdateValueByIndex to consume.
		/// </summary>
		private static SimulationResult RSaveI(SimulationData data)
		{
			var variableId = data.Environment.GetCode(-InstructionSize);
			var localFbInstanceId = data.Environment.FbInstancesStack.Peek();
			var variableIdentificator =
				new FbVariableIdentificator(variableId, localFbInstanceId);
			var arrayVariable =
				data.Environment.GetFbVariableByIdentifier(variableIdentificator) as
					SimulationFunctionBlockArrayVariable;
			if (arrayVariable == null)
			{
				throw new InvalidOperationException();
			}

			arrayVariable.UpdateValueByIndex(data.Environment);
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Pops the instance id first and the element index next, so the id must sit above the
		/// index.
		/// </summary>
		private static SimulationResult RLoadIEx(SimulationData data)
		{
			var variableId = data.Environment.GetCode(-InstructionSize);
			var fbInstanceId = (int) data.Environment.Stack.PopValue(data.Environment);
			var variableIdentificator =
				new FbVariableIdentificator(variableId, fbInstanceId);
			var arrayVariable =
				data.Environment.GetFbVariableByIdentifier(variableIdentificator) as
					SimulationFunctionBlockArrayVariable;
			if (arrayVariable == null)
			{
				throw new InvalidOperationException();
			}

			var index = data.Environment.Stack.PopValue(data.Environment);
			arrayVariable.PushValueToStackByIndex(data.Environment.Stack, (int) index);
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Only the instance id is popped here; UpdateValueByIndex consumes the rest.
		/// </summary>
		private static SimulationResult RSaveIEx(SimulationData data)
		{
			var variableId = data.Environment.GetCode(-InstructionSize);
			var fbInstanceId = (int) data.Environment.Stack.PopValue(data.Environment);
			var variableIdentificator =
				new FbVariableIdentificator(variableId, fbInstanceId);
			var arrayVariable =
				data.Environment.GetFbVariableByIdentifier(variableIdentificator) as
					SimulationFunctionBlockArrayVariable;
			if (arrayVariable == null)
			{
				throw new InvalidOperationException();
			}

			arrayVariable.UpdateValueByIndex(data.Environment);
			data.Environment.ProgramCounter += InstructionSize;
			return SimulationResult.InProgress;
		}

		/// <summary>
		/// Writes through a stack cell to the variable it names, looked up by name in the
		/// environment. A plain variable cell sets Value, and an array cell sets the element at its
		/// ElementIndex. Constant or call-address cells, or a name that resolves to the wrong
		/// variable kind, throw InvalidOperationException.
		/// </summary>
		private static void UpdateStackCellValue(SimulationStackCell cell, SimulationData data, uint newValue)
		{
			switch (cell)
			{
				case SimulationStackVariable stackVariable:
					(data.Environment.GetVariableByName(stackVariable.VariableName) as
						SimulationFunctionVariable ?? throw new InvalidOperationException()).Value = newValue;
					break;
				case SimulationStackArrayVariable stackArrayVariable:
					(data.Environment.GetVariableByName(stackArrayVariable.VariableName) as
							SimulationFunctionArrayVariable ?? throw new InvalidOperationException())
						.SetValueByIndex(stackArrayVariable.ElementIndex, newValue);
					break;
				default:
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Call-address cells count as constants, so Swap exchanges them with other constants as
		/// whole cells.
		/// </summary>
		private static bool IsCellConstant(SimulationStackCell cell) =>
			cell is SimulationStackConstant || cell is SimulationStackCallAdress;

		/// <summary>
		/// Chooses the value-writing paths in Swap and StackStack.
		/// </summary>
		private static bool IsCellVariable(SimulationStackCell cell) =>
			cell is SimulationStackVariable || cell is SimulationStackArrayVariable;
	}
}
