// Jobs J1–J7 and J11–J13 of JOBS.md, run through the example host's wiring.
using DomainTemplates;
using Jalmenex.STLanguage.Application;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Snippets;
using Jalmenex.STLanguage.Example;
using STContext.Messages;
using STContext.Messages.Events;
using StParser;
using Xunit;

namespace Jalmenex.STLanguage.Tests;

/// <summary>
/// Each test works on its own Host: it feeds ST sources to host.Module, then checks the host's unit
/// and document repositories, its environment, the events it received and the reported errors. The
/// sources below are built to reference one another, so that renaming, removing or adding one unit
/// shows up in the units that depend on it.
/// </summary>
public class EditorJobsTests
{
    /// <summary>
    /// The description comments on the function and on its input are what J2 reads back as
    /// "Squares." and "The value.". Its name sits at 2:10 (line:column, counting from the first
    /// comment line), which J11 checks.
    /// </summary>
    private const string Square = """
        /// <description>Squares.</description>
        FUNCTION square : UDINT
        VAR_INPUT
            /// <description>The value.</description>
            x : UDINT;
        END_VAR
            square := x * x;
        END_FUNCTION
        """;

    /// <summary>
    /// Calls square twice, so it only resolves while a unit named square exists. J5 and J7 rely on
    /// this to produce errors in it. Its calls start at 5:23 and 5:35, its own result name at 5:5,
    /// and its argument a at 5:30.
    /// </summary>
    private const string SumOfSquares = """
        FUNCTION sum_of_squares : UDINT
        VAR_INPUT
            a, b : UDINT;
        END_VAR
            sum_of_squares := square(a) + square(b);
        END_FUNCTION
        """;

    /// <summary>
    /// Used as an instance type by double_counter and by the holder block in J13. Its name sits at
    /// 2:16 and its input increment at 4:5.
    /// </summary>
    private const string Counter = """
        /// <description>Counts.</description>
        FUNCTION_BLOCK counter
        VAR_INPUT
            increment : UDINT;
        END_VAR
        VAR_OUTPUT
            total : UDINT;
        END_VAR
            total := total + increment;
        END_FUNCTION_BLOCK
        """;

    /// <summary>
    /// The instance declaration puts counter at 9:13. The call binds counter's input with := and
    /// its output with =&gt;, and the increment argument name sits at 11:11.
    /// </summary>
    private const string DoubleCounter = """
        FUNCTION_BLOCK double_counter
        VAR_INPUT
            increment : UDINT;
        END_VAR
        VAR_OUTPUT
            total : UDINT;
        END_VAR
        VAR
            inner : counter;
        END_VAR
            inner(increment := increment * 2, total => total);
        END_FUNCTION_BLOCK
        """;

    /// <summary>
    /// Registered in J2 as a system function block, so it should only reach the host as a
    /// SystemFunctionBlockCreatedEvent.
    /// </summary>
    private const string Toggle = """
        FUNCTION_BLOCK toggle
        VAR_INPUT
            trigger : BOOL;
        END_VAR
        VAR_OUTPUT
            state : BOOL;
        END_VAR
            IF trigger THEN
                state := NOT state;
            END_IF;
        END_FUNCTION_BLOCK
        """;

    /// <summary>
    /// Registered in J2 as a system function.
    /// </summary>
    private const string Clamp = """
        FUNCTION clamp : UDINT
        VAR_INPUT
            value, low, high : UDINT;
        END_VAR
            IF value < low THEN
                clamp := low;
            ELSE
                clamp := value;
            END_IF;
        END_FUNCTION
        """;

    /// <summary>
    /// A fresh Guid string for each document keeps file ids unique across tests. Tests later turn
    /// these ids back into Guids with Guid.Parse to compare them with event ids.
    /// </summary>
    private static UserSourceDocument Doc(string code, string name = "") => new(code, Guid.NewGuid().ToString(), name);

    private static string Function(string name, string body, string locals = "") =>
        $"FUNCTION {name} : UDINT\nVAR_INPUT\n    x : UDINT;\nEND_VAR\n{locals}    {body}\nEND_FUNCTION\n";

    /// <summary>
    /// Same layout with input i and output o. The locals go between the last END_VAR and the body,
    /// which lets a block hold an instance of another.
    /// </summary>
    private static string Block(string name, string locals, string body) =>
        $"FUNCTION_BLOCK {name}\nVAR_INPUT\n    i : UDINT;\nEND_VAR\nVAR_OUTPUT\n    o : UDINT;\nEND_VAR\n{locals}    {body}\nEND_FUNCTION_BLOCK\n";

    /// <summary>
    /// The file ids of the CompilationUnitUpdatedEvents the host has received, in the order
    /// received.
    /// </summary>
    private static string[] Updated(Host host) =>
        host.Received.OfType<CompilationUnitUpdatedEvent>().Select(e => e.UpdatedUnitSourceFileId).ToArray();

    /// <summary>
    /// The shared start for J3, J5, J6 and J7: square and sum_of_squares as user functions, with no
    /// blocks and no system units.
    /// </summary>
    private static (Host Host, UserSourceDocument Square, UserSourceDocument Sum) Initialised()
    {
        var host = new Host();
        var (square, sum) = (Doc(Square, "square"), Doc(SumOfSquares, "sum_of_squares"));
        host.Module.InitialiseBySources([square, sum], [], [], []);
        return (host, square, sum);
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler; for an unknown file id, reading
    /// Errors throws NullReferenceException.
    /// </summary>
    private static ProgramError[] ErrorsOf(Host host, string fileId) => host.Units.LoadBySourceFileId(fileId)!.Errors.ToArray();

    [Fact]
    public async Task J1_CheckOneSourceFile()
    {
        var host = new Host();
        var id = Guid.NewGuid().ToString();
        // A well-formed source must produce no errors at all before the broken one is tried.
        Assert.Empty(host.BuildSyntaxTreeService.BuildTree(Square, id).Errors);
        // Line 3 lacks its ';' (parse error at the end of UDINT); line 5 reads an undeclared y; line 6 has a UDINT ELSIF condition.
        var slip = "FUNCTION f : UDINT\nVAR_INPUT\n    x : UDINT\nEND_VAR\n    f := y;\n    IF x > 1 THEN f := 1; ELSIF x THEN f := 2; END_IF;\nEND_FUNCTION\n";
        // The same file id is passed to every call, so each error can be matched back to it
        // through SourceFileId.
        var parsed = host.ParseService.ParseSourceCode(slip, id);
        // The synchronous build, the asynchronous build and the plain parse must all keep the tree
        // despite errors, and must all report the missing semicolon.
        foreach (var tree in new[] { host.BuildSyntaxTreeService.BuildTree(slip, id), await host.BuildSyntaxTreeService.BuildTreeAsync(slip, id, default), parsed })
        {
            Assert.NotEmpty(tree.RootNodes);
            Assert.Contains(tree.Errors, e => e is { Offset: 42, Line: 3, Column: 14 } && e.SourceFileId == id);
            // ParseService only parses; the program builder analyses its trees afterwards.
            Assert.Equal(tree != parsed, tree.Errors.Any(e => e is { Offset: 60, Line: 5, Column: 10, Length: 1 } && e.Message.Contains("'y'")));
            Assert.Equal(tree != parsed, tree.Errors.Any(e => e is { Offset: 95, Line: 6, Column: 33, Length: 1 } && e.Message.Contains("ELSIF")));
        }
    }

    [Fact]
    public void J2_InitialiseAProgram()
    {
        var host = new Host();
        UserSourceDocument[] functions = [Doc(Square, "square"), Doc(SumOfSquares, "sum_of_squares")];
        UserSourceDocument[] blocks = [Doc(Counter, "counter"), Doc(DoubleCounter, "double_counter")];
        var (toggle, clamp) = (Doc(Toggle, "toggle"), Doc(Clamp, "clamp"));

        // The arguments are, in order: user functions, user function blocks, system function
        // blocks and system functions.
        var response = host.Module.InitialiseBySources(functions, blocks, [toggle], [clamp]);

        // Response ids follow the order in which the documents were given.
        Assert.Equal(functions.Select(d => d.FileId), response.FunctionSourceFileIds);
        Assert.Equal(blocks.Select(d => d.FileId), response.FunctionBlockSourceFileIds);
        Assert.Equal("Squares.", response.FunctionDocumentations[0].Description);
        Assert.Equal("Counts.", response.FunctionBlockDocumentations[0].Description);
        // Pins are the inputs followed by the output, and the output is named after the function.
        Assert.Equal(["x", "square"], response.FunctionPins[0].Select(p => p.Name));
        Assert.Equal("The value.", response.FunctionPins[0].First().Description);
        // Index 1 is double_counter. Its instance inner is not a pin.
        Assert.Equal(["increment", "total"], response.FunctionBlockPins[1].Select(p => p.Name));
        // All six units are stored, including the two system ones: 2 + 2 + 1 + 1.
        Assert.Equal(6, host.Units.LoadAll().Count());
        Assert.Equal(6, host.Documents.LoadAll().Count());
        Assert.Empty(host.Module.Errors);
        Assert.Equal("toggle", Assert.Single(host.Received.OfType<SystemFunctionBlockCreatedEvent>()).FunctionBlock.Name);
        var clampEvent = Assert.Single(host.Received.OfType<SystemFunctionCreatedEvent>());
        // The system function's UniqueId is its file id parsed as a Guid.
        Assert.Equal((Guid.Parse(clamp.FileId), "clamp"), (clampEvent.Function.UniqueId, clampEvent.Function.Name));
    }

    /// <summary>
    /// Each row gives the sources to initialise and a fragment that every reported error must
    /// contain. The rows cover mutual recursion, two names differing only in case, a UDINT operand
    /// of AND, and a local that repeats an input's name.
    /// </summary>
    public static TheoryData<string[], string> UnitErrors => new()
    {
        { [Function("f", "f := g(x);"), Function("g", "g := f(x);")], "called recursively" },
        { [Function("f", "f := x;"), Function("F", "F := x;")], "is already declared" },
        { [Function("f", "f := x AND TRUE;")], "operands" },
        { [Function("f", "f := x;", "VAR\n    x : UDINT;\nEND_VAR\n")], "'x' is already declared" },
    };

    [Theory]
    [MemberData(nameof(UnitErrors))]
    public void J2_UnitErrors(string[] sources, string message)
    {
        var host = new Host();
        host.Module.InitialiseBySources(sources.Select(s => Doc(s)), [], [], []);
        var errors = host.Module.Errors.ToArray();
        Assert.NotEmpty(errors);
        // Every error must match, so no row may produce an unrelated second error.
        Assert.All(errors, e => Assert.Contains(message, e.Message));
        // Every stored unit must carry an error of its own. For example, both f and g report the
        // recursion, and both f and F report the clash.
        Assert.All(host.Units.LoadAll(), unit => Assert.NotEmpty(unit.Errors));
    }

    [Fact]
    public void J2_FunctionBlockNestingDeeperThanEight()
    {
        // fb0 holds fb1, …, fb8 holds fb9: nine levels of instances below fb0.
        var blocks = Enumerable.Range(0, 10).Select(n => Doc(n == 9
            ? Block("fb9", "", "o := i;")
            : Block($"fb{n}", $"VAR\n    inner : fb{n + 1};\nEND_VAR\n", "inner(i := i, o => o);"))).ToArray();
        var host = new Host();
        // Only function blocks are given, so the chain is checked with nothing else loaded.
        host.Module.InitialiseBySources([], blocks, [], []);
        // fb0 must get exactly one error.
        Assert.Contains("nested deeper", Assert.Single(ErrorsOf(host, blocks[0].FileId)).Message);
        // fb1 has eight levels below it (fb2 to fb9) and must stay clean, which puts the limit
        // between eight and nine.
        Assert.Empty(ErrorsOf(host, blocks[1].FileId));
    }

    [Fact]
    public void J3_AddUnitsFromSources()
    {
        var (host, square, _) = Initialised();
        var (cube, counter) = (Doc(Function("cube", "cube := square(x) * x;"), "cube"), Doc(Counter, "counter"));
        var loop = Doc(Function("loop", "loop := loop(x);"), "loop");

        // The new units are added beside the initialised ones; cube's call to square must resolve
        // against the stored square.
        host.Module.AddUnitsBySources([cube, loop], [counter]);

        // The repository must return documents equal to the ones passed in.
        Assert.All(new[] { cube, loop, counter }, doc => Assert.Equal(doc, host.Documents.LoadByFileId(doc.FileId)));
        Assert.Equal(["cube", "loop", "counter"], new[] { cube, loop, counter }.Select(doc => host.Units.LoadBySourceFileId(doc.FileId)!.Name));
        // Only the self-calling loop may fail; cube must not inherit an error.
        Assert.Equal("The function 'loop' is called recursively.", Assert.Single(host.Module.Errors).Message);
        var functions = host.Received.OfType<FunctionChangedEvent>().ToArray();
        // A FunctionChangedEvent is still expected for loop despite its error, in the order the
        // functions were given.
        Assert.Equal(["cube", "loop"], functions.Select(e => e.Function.Name));
        // The invoked functions are reported as Guids of their file ids.
        Assert.Equal([Guid.Parse(square.FileId)], functions[0].InvokedFunctions);
        Assert.Equal(Guid.Parse(counter.FileId), Assert.Single(host.Received.OfType<FunctionBlockChangedEvent>()).FunctionBlock.UniqueId);
    }

    [Fact]
    public void J4_AddNewFunctionOrFunctionBlock()
    {
        var host = new Host();
        var taken = Doc(Function("function2", "function2 := x;"), "function2");
        // A stored function already named function2 forces the generated names to skip that
        // number.
        host.Module.InitialiseBySources([taken], [], [], []);

        var first = host.Module.AddNewFunction(Guid.NewGuid().ToString(), host);
        var next = host.Module.AddNewFunction(Guid.NewGuid().ToString(), host);
        var block = host.Module.AddNewFunctionBlock(Guid.NewGuid().ToString(), host);

        // Functions and blocks are numbered separately: function1, then function3 because
        // function2 is taken, and functionblock1.
        Assert.Equal(["function1", "function3", "functionblock1"], new[] { first.UnitData, next.UnitData, block.UnitData }.Select(d => d.Name));
        Assert.Contains("FUNCTION function3 : UDINT", next.UnitData.SourceCode);
        Assert.Equal(("A new function.", "The result of the function."), (first.Documentation.Description, first.Documentation.OutputDescription));
        Assert.Equal("A new function block.", block.Documentation.Description);
        // A new block must start with the single input in1.
        Assert.Equal(["in1"], block.UnitData.Inputs.Select(p => p.Name));
        // Four units: the one initialised plus three added.
        Assert.Equal(4, host.Units.LoadAll().Count());
        // The generated source must also be stored as the unit's document.
        Assert.Equal(block.UnitData.SourceCode, host.Documents.LoadByFileId(block.UnitData.SourceFileId).Code);
        Assert.Empty(host.Module.Errors);
        // Each addition re-checks the units stored before it: 1 + 2 + 3 updates.
        Assert.Equal(6, Updated(host).Length);
        Assert.Equal(3, Updated(host).Count(id => id == taken.FileId));
    }

    [Fact]
    public async Task J5_EditAUnit()
    {
        var (host, square, sum) = Initialised();

        // Replace is case-sensitive, so "Squares." in the description stays as it is, while the
        // name and the result assignment become sqr.
        var renamed = await host.Module.UpdateUnit(square.FileId, Square.Replace("square", "sqr"), host);

        Assert.Equal("sqr", renamed.Name);
        Assert.Empty(renamed.Errors);
        // The edited unit must replace the stored one under the same file id.
        Assert.Same(renamed, host.Units.LoadBySourceFileId(square.FileId));
        Assert.Null(host.Environment.GetFunction("square"));
        Assert.NotNull(host.Environment.GetFunction("sqr"));
        // The dependent unit is re-checked and can no longer find square.
        Assert.Contains(ErrorsOf(host, sum.FileId), e => e.Message == "The function 'square' is not declared.");
        // Exactly two updates are expected: the edited unit first, then its dependent.
        Assert.Equal([square.FileId, sum.FileId], Updated(host));

        // Restoring the name square brings back sum_of_squares' calls, while the body now reads an
        // undeclared y.
        var slipped = await host.Module.UpdateUnit(square.FileId, Square.Replace("x * x", "x * y"), host);
        Assert.Contains(slipped.Errors, e => e.Message == "The variable 'y' is not declared.");
        // The dependent's earlier error must be cleared by this re-check.
        Assert.Empty(ErrorsOf(host, sum.FileId));
        // Editing a file id that was never loaded must fail.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Module.UpdateUnit(Guid.NewGuid().ToString(), Square, host));
    }

    [Fact]
    public void J6_ReparseStoredSources()
    {
        var (host, square, sum) = Initialised();
        // The new code is stored directly in the document repository, bypassing the module, so
        // only UpdateSources brings the units up to date.
        host.Documents.Store(square.SetNewCode(Square.Replace("square", "sqr")));
        host.Documents.Store(sum.SetNewCode(SumOfSquares.Replace("square(", "sqr(")));
        // The registration lasts until the end of the test, when using disposes it.
        using var registration = DomainEvents.RegisterHandler<CompilationUnitUpdatedEvent>(host.Handle);

        // The ids are given in the order sum, then square.
        var units = host.Module.UpdateSources([sum.FileId, square.FileId]).Cast<CompilationUnit>().ToArray();

        // Names are sorted before comparing, so this assertion does not fix the order.
        Assert.Equal(["sqr", "sum_of_squares"], units.Select(u => u.Name).Order());
        // Both renames are applied together, so sum_of_squares' calls to sqr resolve.
        Assert.Empty(host.Module.Errors);
        // The returned units must equal the stored ones sorted by file id, not the order the ids
        // were passed in.
        Assert.Equal(units, host.Units.LoadAll().OrderBy(u => u.SourceFileId));
        Assert.Null(host.Environment.GetFunction("square"));
        // Updates must arrive in the same order as the returned units.
        Assert.Equal(units.Select(u => u.SourceFileId), Updated(host));
    }

    [Fact]
    public void J7_RemoveAUnit()
    {
        var (host, square, sum) = Initialised();

        // The dependent sum_of_squares stays loaded.
        host.Module.RemoveUnit(square.FileId, host);

        Assert.Null(host.Units.LoadBySourceFileId(square.FileId));
        // The document is removed together with its unit.
        Assert.Null(host.Documents.LoadByFileId(square.FileId));
        Assert.Null(host.Environment.GetFunction("square"));
        Assert.Contains(ErrorsOf(host, sum.FileId), e => e.Message == "The function 'square' is not declared.");
        // Only the dependent is re-checked; the removed unit raises no update.
        Assert.Equal([sum.FileId], Updated(host));
        // Removing the same id a second time must fail.
        Assert.Throws<InvalidOperationException>(() => host.Module.RemoveUnit(square.FileId, host));
    }

    [Fact]
    public void J11_CaretActions()
    {
        var host = new Host();
        var (square, sum) = (Doc(Square, "square"), Doc(SumOfSquares, "sum_of_squares"));
        var (counter, twice) = (Doc(Counter, "counter"), Doc(DoubleCounter, "double_counter"));
        host.Module.InitialiseBySources([square, sum], [counter, twice], [], []);
        // Short names for file ids, to keep the expected strings readable.
        var names = new Dictionary<string, string> { [square.FileId] = "square", [sum.FileId] = "sum", [counter.FileId] = "counter", [twice.FileId] = "twice" };
        // The actions at the caret just inside the first occurrence of text, one word each.
        string At(UserSourceDocument doc, string text) => string.Join(" ", host.Module
            .GetActionsForUnit(doc.FileId, doc.Code.IndexOf(text, StringComparison.Ordinal) + 1, 0).Select(action => action switch
            {
                RenameSymbolAction r => $"rename{r.ElementsToRename.Count()}",
                GotoDefinitionAction d => $"definition@{names[d.SourceFile]}:{d.Line}:{d.Column}",
                GotoUsageAction u => $"usage@{names[u.SourceFile]}:{u.Line}:{u.Column}",
                _ => "?"
            }));

        // Caret in sum's first call to square. The rename covers four elements: the three usages
        // and the definition at 2:10.
        Assert.Equal("rename4 usage@sum:5:23 usage@sum:5:35 usage@square:7:5 definition@square:2:10", At(sum, "square("));
        Assert.Equal("rename4 usage@sum:5:23 usage@sum:5:35 usage@square:7:5", At(square, "square :"));
        // The result variable: its use at 5:5 and the function name at 1:10, which counts as its
        // definition.
        Assert.Equal("rename2 usage@sum:5:5 definition@sum:1:10", At(sum, "sum_of_squares :="));
        Assert.Equal("rename2 definition@sum:3:5 usage@sum:5:30", At(sum, "a)"));
        // The type name of an instance declaration links to the block's name in another file.
        Assert.Equal("rename2 usage@twice:9:13 definition@counter:2:16", At(twice, "counter;"));
        Assert.Equal("definition@counter:4:5 usage@twice:11:11", At(twice, "increment :="));
        // A keyword gets no actions.
        Assert.Equal("", At(twice, "END_FUNCTION_BLOCK"));
        // An unknown file id gives no actions rather than an error.
        Assert.Empty(host.Module.GetActionsForUnit(Guid.NewGuid().ToString(), 0, 0));

        // Letter case does not split a variable, even one that is not declared.
        var typo = Doc(Function("typo", "typo := y + Y;"), "typo");
        host.Module.AddUnitsBySources([typo], []);
        names[typo.FileId] = "typo";
        // Neither y nor Y is declared, so no definition is offered, yet the rename joins both
        // spellings.
        Assert.Equal("rename2 usage@typo:5:13 usage@typo:5:17", At(typo, "Y;"));

        // An instance of a system block that the program opened again no longer holds gets no actions.
        var pulse = Doc(Block("pulse_gen", "", "o := i;"), "pulse_gen");
        var user = Doc(Block("pulse_user", "VAR\n    p : pulse_gen;\nEND_VAR\n", "p(i := i, o => o);"), "pulse_user");
        new Host().Module.InitialiseBySources([], [user], [pulse], []);
        var reopened = new Host();
        reopened.Module.InitialiseBySources([], [user], [], []);
        // Only this second host is queried. It never received pulse_gen, so the caret on the
        // instance type gets nothing.
        Assert.Empty(reopened.Module.GetActionsForUnit(user.FileId, user.Code.IndexOf("pulse_gen;", StringComparison.Ordinal) + 1, 0));
    }

    [Fact]
    public void J12_CompletionPrefix()
    {
        var (plain, docLine) = (new DefaultFindTextInStatementService(), new FindTextInDocumentationLineStatementService());
        var (invocation, invalidDoc) = (new FindTextInIdentifierInvocationStatementService(), new FindTextInInvalidDocumentationStatementService());

        // A dotted path is kept whole as the prefix. Text ending in a space, or a lone underscore,
        // gives null.
        Assert.Equal(["sq", "inner.to", null, null], new[] { "x := sq", "    inner.to", "x := ", "_" }.Select(plain.FindBy));
        // The opening '<' is not part of the prefix. A bare marker is returned as "///", and the
        // marker followed by a space gives null.
        Assert.Equal(["desc", "summ", "///", null], new[] { "/// <desc", "summ", "    ///", "/// " }.Select(docLine.FindBy));
        // Only the last identifier after '.' or '(' is taken.
        Assert.Equal(["to", "b"], new[] { "inner.to", "square(b" }.Select(invocation.FindBy));
        // A lone "<" or "</" is kept as the prefix. After plain words, only the last word is
        // returned, and a trailing space gives null.
        Assert.Equal(["desc", "<", "</", "summ", null], new[] { "/// <desc", "/// <", "/// text </", "/// see summ", "/// x " }.Select(invalidDoc.FindBy));
    }

    [Fact]
    public void J13_MessagesForTheHost()
    {
        var host = new Host();
        var (square, counter) = (Doc(Square, "square"), Doc(Counter, "counter"));
        host.Module.InitialiseBySources([square], [counter], [], []);
        var scale = Doc("""
            /// <description>Scales.</description>
            FUNCTION scale : REAL
            VAR_INPUT
                /// <description>The value.</description>
                v : REAL;
                fast : BOOL;
            END_VAR
                IF fast THEN
                    scale := v * 2.0;
                ELSE
                    scale := v;
                END_IF;
            END_FUNCTION
            """, "scale");
        var holder = Doc("""
            FUNCTION_BLOCK holder
            VAR_INPUT
                /// <description>Go.</description>
                go : BOOL;
                rate : REAL := 2.5;
            END_VAR
            VAR_OUTPUT
                count : UDINT := 3;
            END_VAR
            VAR
                inner : counter;
                flag : BOOL := TRUE;
            END_VAR
                inner(increment := square(count), total => count);
            END_FUNCTION_BLOCK
            """, "holder");

        // scale only uses built-in types. holder calls the stored square and holds a counter
        // instance, and it sets defaults on an input, an output and a local.
        host.Module.AddUnitsBySources([scale], [holder]);

        Assert.Empty(host.Module.Errors);
        // Only scale is a function, so exactly one FunctionChangedEvent is expected.
        var function = Assert.Single(host.Received.OfType<FunctionChangedEvent>()).Function;
        // An input without a description comment gets an empty description, not null.
        Assert.Equal([(DataType.Real, "v", "The value."), (DataType.Bool, "fast", "")], function.Inputs.Select(i => (i.Type, i.Name, i.MetaData.Description)));
        Assert.Equal(new Output(DataType.Real, "scale"), function.Output);
        // Pin names list the inputs first and the output last.
        Assert.Equal(["v", "fast", "scale"], function.Documentation.PinNames);
        var (block, invoked) = Assert.Single(host.Received.OfType<FunctionBlockChangedEvent>());
        // Both the called function square and the instance type counter count as invoked, in no
        // particular order.
        Assert.Equal(new[] { square, counter }.Select(d => Guid.Parse(d.FileId)).Order(), invoked!.Order());
        Assert.Equal(Guid.Parse(holder.FileId), block.UniqueId);
        // Only VAR_INPUT entries become inputs.
        Assert.Equal(["go", "rate"], block.Inputs.Select(i => i.Name));
        Assert.Equal("Go.", block.Inputs.First().MetaData.Description);
        // Slots: inputs, instances, plain locals, outputs.
        Assert.Equal(["go", "rate", "inner", "flag", "count"], block.GlobalVariables.Select(v => v.Name));
        // Slot 4 is count, after go, rate, inner and flag.
        Assert.Equal(4, Assert.Single(block.Outputs).VariableIndex);
        // The defaults are the raw 4-byte values: 2.5 written as a float for the REAL at slot 1,
        // and 3 as a uint for the UDINT at slot 4.
        Assert.Equal([BitConverter.GetBytes(2.5f), BitConverter.GetBytes(3u)], new[] { 1, 4 }.Select(i => block.GlobalVariables.ElementAt(i).DefaultValue));
        // Slot 2 is the counter instance, which is exposed under this type.
        Assert.Equal("counter", Assert.IsType<VaraibleAsFunctionBlockInstance>(block.GlobalVariables.ElementAt(2)).FunctionBlockTypeName);

        // The program is compiled, and square's network is picked by its file id.
        var network = host.Module.CompileProgram().CompiledNetworks.First(n => n.SourceFile == square.FileId);
        var compiled = Translator.To(network);
        Assert.Equal((Guid.Parse(square.FileId), network.ProgramNetwork.Number, network.StackSize), (compiled.SourceFileId, compiled.NetworkNumber, compiled.StackSize));
        // The host's code must equal the network's own Emit output.
        Assert.Equal(network.Emit(), compiled.Code);
        var symbol = host.Units.LoadBySourceFileId(square.FileId)!.Symbols.First();
        // Compared with J11's 2:10 for the same name, the second value 9 is one lower, and the
        // last value 6 matches the length of "square".
        Assert.Equal(new CompilationUnitUsage(Guid.Parse(square.FileId), 2, 9, "square", 6), Translator.To(symbol, "square"));

        // A default written as NOT TRUE is reported as an error, and reaches the host as FALSE.
        host.Module.AddUnitsBySources([], [Doc(Block("negated", "VAR\n    b : BOOL := NOT TRUE;\nEND_VAR\n", "o := i;"), "negated")]);
        // The newest block event belongs to negated, the last unit added.
        var negated = host.Received.OfType<FunctionBlockChangedEvent>().Last().FunctionBlock;
        // FALSE arrives as four zero bytes, the bytes of the int 0.
        Assert.Equal(BitConverter.GetBytes(0), negated.GlobalVariables.Single(v => v.Name == "b").DefaultValue);
    }
}
