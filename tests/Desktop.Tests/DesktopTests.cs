/*
 * Drives the desktop application's view-models end to end: each test builds a UserApplication over
 * a fresh messenger and settings service, loads a workspace from one of the text, YAML or estimate
 * fixtures below, then performs an edit, dialog, navigation or estimate and checks the model, its
 * issues, the saved files or the history. All tests share one temporary folder, made once when the
 * class is first used, which holds both the fixture files and the settings, so files written under
 * the same name by different tests replace each other. Round trips are compared as YAML text
 * produced by Yaml rather than as objects. The estimate tests rest on closed-form binomial and
 * multinomial answers.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using UserLib;
using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Data;
using WELROREL.User.Desktop.Helpers;
using WELROREL.User.Desktop.Helpers.Undo;
using WELROREL.User.Desktop.Model;
using WELROREL.User.Desktop.Model.Data;
using WELROREL.User.Desktop.Services;
using Xunit;
using YamlDotNet.RepresentationModel;

namespace Desktop.Tests;

// The desktop's jobs through the view-models, where they run without WPF.
public class DesktopTests
{
    /// <summary>
    /// Two independent binomial groups in the text import format: groupA has 30 alive of 50, so s1
    /// is estimated at 0.6, and groupB has 12 of 40, so s2 at 0.3; diff is a convenience function
    /// over both. Several tests edit this text with string Replace, so the exact line "aliveA : 30"
    /// and the groupB category lines must stay as written.
    /// </summary>
    const string Groups = """
        parameters
        s1, s2;

        variables
        diff = s1 - s2;

        likelihood "groupA"
        aliveA, s1,
        deadA, 1 - s1;

        likelihood "groupB"
        aliveB, s2,
        deadB, 1 - s2;

        optimizer
        fletch, usePreviousEstimatesAsSeeds = no,
        calculateCovariance = yes;

        parameterSeeds
        s1 = 0.5,
        s2 = 0.5;

        aliveA : 30
        deadA : 20
        aliveB : 12
        deadB : 28
        """;

    /// <summary>
    /// Uses the text format's less common forms: a likelihood name in quotes before its first
    /// category, an unlabelled line ending in N that is read as the abundance, a leading zero in
    /// maxIterations that is read back as "500", and profile requests naming both a parameter (p at
    /// 0.05) and a convenience function (q at 0.10).
    /// </summary>
    const string Catch = """
        parameters
        p, N;

        variables
        q = 1 - p;

        likelihood
        "catch" caught, p * q,
        , 1 - p * q, N;

        optimizer
        fletch, maxIterations = 0500;

        parameterSeeds
        p = 0.5,
        N = 100;

        profileLikelihoodRequests
        p = 0.05,
        q = 0.10;

        caught : 7
        """;

    /// <summary>
    /// A workspace file covering each parameter form the YAML reader accepts: a bare name, a
    /// mapping with type, seed and confidence levels, a one-entry name: value pair that becomes a
    /// Fixed parameter of 0.25, and a mapping with documentation. The second data source gives its
    /// path as an absolute and relative pair and sets the CSV options that
    /// WorkspaceFileKeepsEverySetting checks.
    /// </summary>
    const string Workspace = """
        workspace:
          version: 1
          model:
            parameters:
            - s
            - name: N
              type: abundance
              seed: 100
              confidence: [0.01, 0.10]
            - f: 0.25
            - name: g
              seed: 0.5
              documentation: see *s*
            convenience-functions:
            - name: p2
              definition: s * s
              confidence: 0.05
            likelihoods:
            - name: Survival
              categories:
              - label: alive
                probability: p2 * f
                counts: 42
              - label: dead
                probability: s * (1 - s) * f
              abundance: N
          data-sources:
          - /data/a.txt
          - path: [/data/b.csv, b.csv]
            auto-import: True
            has-headers: True
            counts-column: 2
          optimizer:
            calculate-covariance: True
            profile-likelihood-estimation-precision: 0.01
            fletch:
              max-iterations: 50
        """;

    /// <summary>
    /// An estimate file for s1 in groupA: 30 of 50 gives 0.6, with variance 0.6 * 0.4 / 50 = 0.0048
    /// in the 1 by 1 covariance matrix. The indented "  parameters:\n  - s1" under model is the
    /// exact text FixedParameterHasNoCovarianceRow replaces, and the aic, groupA and residual lines
    /// are the ones the decimal-comma test replaces.
    /// </summary>
    const string Estimate = """
        name: fit
        aic: 4
        overall-log-likelihood: -2
        log-likelihoods:
          groupA: -2
        min-sufficient-statistic: 1
        estimates:
        - name: s1
          estimate: 0.6
          se: 0.07
          profile-likelihoods:
          - alpha: 0.05
            lb: 0.46
            ub: 0.73
            precision: 5
        residuals:
        - category: aliveA
          observed: 30
          expected: 30
          residual: 0
        log: done
        model:
          parameters:
          - s1
        data-sources:
        - data:
            aliveA: 30
        covariance:
        - - 0.0048
        correlation:
        - - 1
        """;

    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder on each run, so one run never
    /// reads another's settings. The field is assigned before the static constructor body runs,
    /// because static field initializers come first.
    /// </summary>
    static readonly string Folder = Directory.CreateTempSubdirectory("desktop-tests").FullName;

    // StorageService keeps settings.yaml under the application data folder, on Linux $XDG_CONFIG_HOME.
    static DesktopTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);

    /// <summary>
    /// Returns the path in the shared folder. With text, it writes the file first and overwrites
    /// any earlier file of that name; without text, it only names a target for Save or Export to
    /// create.
    /// </summary>
    static string TempFile(string name, string text = null)
    {
        var path = Path.Combine(Folder, name);
        if (text != null)
            File.WriteAllText(path, text);
        return path;
    }

    static UserApplication NewApplication(out SettingsService settings)
    {
        // Each application gets its own messenger, so messages sent by one test's application
        // never reach another's recipients.
        var messenger = new WeakReferenceMessenger();
        // The settings service reads and writes through StorageService. The out parameter lets
        // SettingsAndSessionAreKeptBetweenRuns call OnExit and have the next application pick up
        // what was written.
        settings = new SettingsService(new StorageService(), messenger);
        return new UserApplication(settings, new VersionInformationService(), messenger);
    }

    static UserApplication NewApplication() => NewApplication(out _);

    /// <summary>
    /// ImportWorkspace is called without await, and callers read the imported model as soon as this
    /// returns.
    /// </summary>
    static UserApplication ImportGroups()
    {
        var app = NewApplication();
        app.ImportWorkspace(TempFile("groups.txt", Groups));
        return app;
    }

    /// <summary>
    /// Turns data into YAML text so round trips can be compared as strings. Passing false to Save
    /// leaves anchors unassigned, so shared nodes are written out in full rather than as aliases,
    /// and two equal models give equal text.
    /// </summary>
    static string Yaml(DataBase data)
    {
        var writer = new StringWriter();
        new YamlStream(new YamlDocument(data.ToYaml())).Save(writer, false);
        return writer.ToString();
    }

    static ModelParameter AddParameter(UserApplication app, string name)
    {
        // StartNew hands back the operation behind the add-parameter dialog. AcceptChanges throws
        // ValidationException with a message key on a bad or clashing name, which
        // AddParameterRejectsABadName reads. The added parameter is then looked up in the model by
        // name.
        var operation = (AddParameterOperation)app.AddParameterOperation.StartNew();
        operation.Name = name;
        operation.AcceptChanges();
        return app.ActiveWorkspace.Model.GetParameter(name);
    }

    static ModelConvenienceFunction AddFunction(UserApplication app, string name, string definition)
    {
        // The add operation takes only a name, so the definition is set afterwards on the model's
        // function. The definition tests count the issues present once that assignment has run.
        var operation = (AddConvenienceFunctionOperation)app.AddConvenienceFunctionOperation.StartNew();
        operation.Name = name;
        operation.AcceptChanges();
        var function = app.ActiveWorkspace.Model.GetConvenienceFunction(name);
        function.Definition = definition;
        return function;
    }

    // Adds the categories as the likelihood's grid does, labelled c0, c1, ...
    static ModelLikelihood AddLikelihood(UserApplication app, bool hasAbundance, params string[] probabilities)
    {
        // HasAbundance must be chosen before AcceptChanges. The new likelihood is taken as the
        // model's last one.
        var operation = (AddLikelihoodOperation)app.AddLikelihoodOperation.StartNew();
        operation.HasAbundance = hasAbundance;
        operation.AcceptChanges();
        var likelihood = app.ActiveWorkspace.Model.Likelihoods[^1];
        for (var i = 0; i < probabilities.Length; i++)
        {
            // AddNew begins a pending row and EndNew commits the row at the given index, which
            // equals i as long as the new likelihood has no categories of its own.
            var row = (LikelihoodCategoryRow)likelihood.CategoriesList.AddNew();
            row.Label = "c" + i;
            row.Probability = probabilities[i];
            likelihood.CategoriesList.EndNew(i);
        }
        return likelihood;
    }

    [Fact]
    public void NewWorkspaceReplacesTheWorkspace()
    {
        // Opening s1 first leaves a document to close. Afterwards the model, the workspace tree in
        // Tools[0] and the document list must all be empty.
        var app = ImportGroups();
        app.OpenDocumentByName("parameter/s1");
        app.NewWorkspace();
        Assert.Empty(app.ActiveWorkspace.Model.Parameters);
        Assert.Empty(((UserWorkspaceTool)app.Tools[0]).Parameters);
        Assert.Empty(app.Documents);
    }

    [Fact]
    public async Task ImportedWorkspaceSavesAndOpens()
    {
        // Counts come back as strings, in file order across both likelihoods. The workspace is
        // then saved, cleared and opened again; its YAML text must match, and the freshly opened
        // file must not be marked as needing saving.
        var app = ImportGroups();
        var model = app.ActiveWorkspace.Model;
        Assert.Equal(["s1", "s2"], model.Parameters.Select(p => p.Name));
        Assert.Equal("s1 - s2", model.ConvenienceFunctions[0].Definition);
        Assert.Equal(["30", "20", "12", "28"], model.Likelihoods.SelectMany(l => l.Categories).Select(c => c.Counts));
        Assert.Empty(app.ActiveWorkspace.Issues);
        var before = Yaml(app.ActiveWorkspace.ToData());
        var file = TempFile("groups.cbruser-workspace");
        app.Save(file);
        app.NewWorkspace();
        await app.OpenWorkspace(file);
        Assert.Equal(before, Yaml(app.ActiveWorkspace.ToData()));
        Assert.False(app.ActiveWorkspace.NeedsSaving);
    }

    [Theory]
    [InlineData(Groups)]
    [InlineData(Catch)]
    public void ExportedTextWorkspaceImportsTheSame(string text)
    {
        // Text to model to text to model: a second import of the exported file must give the same
        // YAML, both for the plain Groups layout and for the Catch layout with its abundance and
        // profile requests.
        var app = NewApplication();
        app.ImportWorkspace(TempFile("imported.txt", text));
        var before = Yaml(app.ActiveWorkspace.ToData());
        var file = TempFile("exported.txt");
        app.ExportWorkspace(file);
        app.ImportWorkspace(file);
        Assert.Equal(before, Yaml(app.ActiveWorkspace.ToData()));
    }

    [Fact]
    public void ImportReadsAbundanceAndProfileRequests()
    {
        // Traces the Catch text. The abundance on the unlabelled line links the likelihood to N,
        // the second parameter, and turns N's type to Abundance. "p = 0.05" sets the parameter p's
        // 5% confidence flag, and "q = 0.10" sets the 10% flag of the function q.
        var app = NewApplication();
        app.ImportWorkspace(TempFile("catch.txt", Catch));
        var model = app.ActiveWorkspace.Model;
        var likelihood = Assert.Single(model.Likelihoods);
        Assert.Equal("catch", likelihood.Name);
        Assert.Equal("caught", likelihood.Categories[0].Label);
        Assert.Equal("7", likelihood.Categories[0].Counts);
        Assert.Same(model.Parameters[1], likelihood.AbundanceParameter);
        Assert.Equal(ParameterType.Abundance, model.Parameters[1].ParameterType);
        Assert.True(model.Parameters[0].CalculateConfidence05);
        Assert.True(model.ConvenienceFunctions[0].CalculateConfidence10);
        Assert.Equal("500", app.ActiveWorkspace.OptimizerSettings.FletchSettings.MaxIterations);
        Assert.Empty(app.ActiveWorkspace.Issues);
    }

    [Fact]
    public async Task WorkspaceFileKeepsEverySetting()
    {
        // Parameters keep file order. The types read Generic for the bare s and for g, Abundance
        // for N, and Fixed for f with value "0.25". Saving, opening and saving again must give
        // identical text, so the first save already wrote everything the reader takes in,
        // including documentation and the custom precision.
        var app = NewApplication();
        await app.OpenWorkspace(TempFile("all.cbruser-workspace", Workspace));
        var workspace = app.ActiveWorkspace;
        Assert.Empty(workspace.Issues);
        Assert.Equal(["Generic", "Abundance", "Fixed", "Generic"], workspace.Model.Parameters.Select(p => p.ParameterType.ToString()));
        Assert.Equal("0.25", workspace.Model.Parameters[2].FixedValue);
        Assert.Same(workspace.Model.Parameters[1], workspace.Model.Likelihoods[0].AbundanceParameter);
        // The pair [/data/b.csv, b.csv] supplies the absolute and relative paths, and the type CSV
        // follows from the .csv extension.
        var csv = workspace.DataSources.DataSources[1];
        Assert.Equal((DataSourceType.CSV, "b.csv", true, true, 2), (csv.Type, csv.RelativePath, csv.IsAutoImport, csv.CsvHasHeaders, csv.CsvCountsColumn));
        Assert.Equal("50", workspace.OptimizerSettings.FletchSettings.MaxIterations);
        Assert.Equal(0.01, workspace.OptimizerSettings.CustomPrecisionValue);
        var first = TempFile("first.cbruser-workspace");
        app.Save(first);
        await app.OpenWorkspace(first);
        app.Save(TempFile("second.cbruser-workspace"));
        Assert.Equal(File.ReadAllText(first), File.ReadAllText(TempFile("second.cbruser-workspace")));
        Assert.Contains("documentation: see *s*", File.ReadAllText(first));
        Assert.Contains("profile-likelihood-estimation-precision: 0.01", File.ReadAllText(first));
    }

    [Fact]
    public async Task OpenRejectsAnUnknownExtension()
    {
        // OpenWorkspace rejects a .txt file with key UnknownFileFormat, although ImportWorkspace
        // reads the same file.
        var e = await Assert.ThrowsAsync<ValidationException>(() => NewApplication().OpenWorkspace(TempFile("groups.txt", Groups)));
        Assert.Equal("UnknownFileFormat", e.MessageKey);
    }

    [Fact]
    public async Task ExportedModelImportsAndOpens()
    {
        // A model file can be brought in two ways: ImportModel into the current workspace, or
        // OpenWorkspace on the file itself. Both must keep the model's YAML, and the workspace
        // opened from a model starts out needing saving.
        var app = ImportGroups();
        var before = Yaml(app.ActiveWorkspace.Model.ToData());
        var file = TempFile("groups.cbruser-model");
        app.ActiveWorkspace.Model.Export(file);
        app.NewWorkspace();
        app.ActiveWorkspace.ImportModel(file);
        Assert.Equal(before, Yaml(app.ActiveWorkspace.Model.ToData()));
        await app.OpenWorkspace(file);
        Assert.Equal(before, Yaml(app.ActiveWorkspace.Model.ToData()));
        Assert.True(app.ActiveWorkspace.NeedsSaving);
    }

    [Fact]
    public void AddedParameterIsCheckedByItsType()
    {
        // Adding a parameter opens it as the active document. Switching to Abundance gives the
        // seed "100", and a seed of 1.5 then raises P0003. Switching the same parameter to Fixed
        // replaces that issue with P0002, so issues are recomputed from the type and not only from
        // the last edited field.
        var app = NewApplication();
        var k = AddParameter(app, "k");
        Assert.Same(k, app.ActiveDocument.Source);
        k.ParameterType = ParameterType.Abundance;
        Assert.Equal("100", k.Seed);
        k.Seed = "1.5";
        Assert.Equal("P0003", Assert.Single(app.ActiveWorkspace.Issues).Code);
        k.ParameterType = ParameterType.Fixed;
        Assert.Equal("P0002", Assert.Single(app.ActiveWorkspace.Issues).Code);
    }

    [Theory]
    [InlineData("", "ParameterNameEmpty")]
    [InlineData(" ", "ParameterNameEmpty")]
    [InlineData("1a", "ParameterNameNotIdentifier")]
    [InlineData("a-b", "ParameterNameNotIdentifier")]
    [InlineData("s1", "NewParameterNameInUse")]
    [InlineData("diff", "NewParameterNameIsFunction")]
    public void AddParameterRejectsABadName(string name, string key)
    {
        // Each rejected name throws from AcceptChanges before anything is added, so Groups keeps
        // its two parameters. A name that belongs to a convenience function is refused just as one
        // that belongs to a parameter.
        var app = ImportGroups();
        Assert.Equal(key, Assert.Throws<ValidationException>(() => AddParameter(app, name)).MessageKey);
        Assert.Equal(2, app.ActiveWorkspace.Model.Parameters.Count);
    }

    [Fact]
    public void UnknownNameInADefinitionIsAnIssueUntilDefined()
    {
        // An unknown name in a definition is an issue. Adding the parameter k clears it without
        // touching f, so issues are re-evaluated when a new name appears.
        var app = NewApplication();
        AddFunction(app, "f", "2 * k");
        Assert.Equal("EX0002", Assert.Single(app.ActiveWorkspace.Issues).Code);
        AddParameter(app, "k");
        Assert.Empty(app.ActiveWorkspace.Issues);
    }

    [Theory]
    [InlineData("2 * k", "EX0002")]
    [InlineData("p +", "EX0007")]
    [InlineData("* p", "EX0006")]
    [InlineData("p p", "EX0005")]
    [InlineData("(p", "EX0004")]
    [InlineData("p ? 2", "EX0001")]
    [InlineData("foo(p)", "EX0003")]
    [InlineData("log()", "EX0008")]
    [InlineData("p * ()", "EX0009")]
    [InlineData("2 * f", "CF0003")]
    [InlineData("", "CF0001")]
    [InlineData("p)", "EX0001")]
    [InlineData("k p", "EX0002")]
    public void DefinitionFaultIsItsIssue(string definition, string code)
    {
        // Each definition gives exactly one issue. "2 * f" names the function being defined and
        // gives CF0003, and "p)" gives the same EX0001 as "p ? 2". In "k p" only the unknown name
        // is reported, not the two adjacent terms that "p p" reports as EX0005.
        var app = NewApplication();
        AddParameter(app, "p");
        AddFunction(app, "f", definition);
        Assert.Equal(code, Assert.Single(app.ActiveWorkspace.Issues).Code);
    }

    [Theory]
    [InlineData("p;1 - p", null)]
    [InlineData("p;q", "L0001")]
    [InlineData("p * q;p * (1 - q);1 - p", null)]
    [InlineData("p ^ 2;2 * p * (1 - p);(1 - p) ^ 2", null)]
    [InlineData("p / 2;p / 2;1 - p", null)]
    [InlineData("p / q;1 - p / q", null)]
    [InlineData("p;p", "L0001")]
    public void CategoriesMustSumToOne(string categories, string code)
    {
        // The categories are split on ';' into one likelihood, and L0001 marks a sum other than
        // one. The check is symbolic: p / q with 1 - p / q passes, and so do the three binomial
        // terms of (p + (1 - p))^2, while p with q and p with p fail. SingleOrDefault gives null
        // when there is no issue and throws if there is more than one.
        var app = NewApplication();
        AddParameter(app, "p");
        AddParameter(app, "q");
        AddLikelihood(app, false, categories.Split(';'));
        Assert.Equal(code, app.ActiveWorkspace.Issues.SingleOrDefault()?.Code);
    }

    [Fact]
    public void AbundanceProbabilityIsWhatTheCategoriesLeave()
    {
        // With abundance on, categories p and q leave 1 - p - q for the uncounted group, and that
        // expression is what AbundanceProbability holds. A negative count on a category is its own
        // issue, LC0003.
        var app = NewApplication();
        AddParameter(app, "p");
        AddParameter(app, "q");
        var likelihood = AddLikelihood(app, true, "p", "q");
        Assert.Equal("1 - p - q", likelihood.AbundanceProbability);
        likelihood.Categories[0].Counts = "-1";
        Assert.Equal("LC0003", Assert.Single(app.ActiveWorkspace.Issues).Code);
    }

    [Fact]
    public void LikelihoodsDialogAddsRenamesDeletesAndOpens()
    {
        var app = ImportGroups();
        // Steps through the dialog. New adds a likelihood; renaming it to the existing groupA is
        // refused, and groupC is accepted. Then the first likelihood, groupA, is deleted.
        // OpenLikelihood afterwards opens groupB, which is now first, and after AcceptChanges the
        // model holds groupB and groupC.
        var dialog = (LikelihoodsOperation)app.LikelihoodsOperation.StartNew();
        dialog.New();
        dialog.SelectedLikelihood.NewName = "groupA";
        Assert.Equal("RenameLikelihoodNameInUse", Assert.Throws<ValidationException>(dialog.AcceptRename).MessageKey);
        dialog.SelectedLikelihood.NewName = "groupC";
        dialog.AcceptRename();
        dialog.SelectedLikelihood = dialog.Likelihoods[0];
        dialog.Delete();
        dialog.OpenLikelihood();
        dialog.AcceptChanges();
        Assert.Equal(["groupB", "groupC"], app.ActiveWorkspace.Model.Likelihoods.Select(l => l.Name));
        Assert.Same(app.ActiveWorkspace.Model.Likelihoods[0], app.ActiveDocument.Source);
    }

    [Fact]
    public void AllParametersGridAddsAParameter()
    {
        // A row added to the all-parameters grid is checked by Validate before it is committed. A
        // clashing name throws, and the row can be renamed and checked again. EndNew(2) commits
        // the row after the two existing ones, and the workspace tree sorts by name, so k comes
        // before s1.
        var app = ImportGroups();
        var grid = app.ActiveWorkspace.Model.AllParameters;
        var row = (AllParametersRow)grid.Parameters.AddNew();
        row.Name = "s1";
        Assert.Throws<ValidationException>(() => grid.Validate(row));
        row.Name = "k";
        grid.Validate(row);
        grid.Parameters.EndNew(2);
        Assert.Equal("k", app.ActiveWorkspace.Model.Parameters[2].Name);
        Assert.Equal(["k", "s1", "s2"], ((UserWorkspaceTool)app.Tools[0]).Parameters.Select(p => p.Name));
    }

    [Theory]
    [InlineData("counts.txt", "aliveA: 3\n\ndeadA:4\naliveA:1\n", false, false, -1)]
    [InlineData("counts.csv", "label,n\n\"aliveA\",4\ndeadA,4\n", true, true, 1)]
    [InlineData("upper.CSV", "label,n\n\"aliveA\",4\ndeadA,4\n", true, true, 1)]
    [InlineData("rows.csv", "aliveA\ndeadA\naliveA\ndeadA\naliveA\ndeadA\naliveA\ndeadA\n", false, false, -1)]
    public async Task DataSourceCountsLoadIntoTheWorkspace(string name, string text, bool headers, bool quotes, int countsColumn)
    {
        // Counts come from the first source after ClearWorkspaceData, so groupB, which no file
        // mentions, reads "0". In counts.txt, aliveA appears twice, giving 3 + 1 = 4, and the
        // blank line is skipped. In the CSV cases the header is skipped, quotes are stripped and
        // counts come from column 1. rows.csv has no counts column (-1), so each line adds one,
        // and four lines of each label give 4.
        var app = ImportGroups();
        var workspace = app.ActiveWorkspace;
        workspace.DataSources.DataSources.Add(new WorkspaceDataSource(workspace)
        {
            AbsolutePath = TempFile(name, text),
            CsvHasHeaders = headers,
            CsvHasQuotes = quotes,
            CsvLabelsColumn = 0,
            CsvCountsColumn = countsColumn,
        });
        // Saved and opened again, the source takes its type from its extension.
        app.Save(TempFile("sources.cbruser-workspace"));
        // Opens the file just written through the old workspace's Filename, which Save set to that
        // path.
        await app.OpenWorkspace(workspace.Filename);
        var sources = app.ActiveWorkspace.DataSources;
        sources.ClearWorkspaceData();
        sources.SelectedDataSource = sources.DataSources[0];
        await sources.ImportSelectedDataSource(default);
        Assert.Equal(["4", "4", "0", "0"], app.ActiveWorkspace.Model.Likelihoods.SelectMany(l => l.Categories).Select(c => c.Counts));
    }

    [Fact]
    public void OptimizerSettingsFlagABadValueUntilReset()
    {
        // A bad value stays an issue until ResetFletchSettings restores the defaults. Each Fletch
        // field has its own code: OS0002 for MaxIterations and OS0004 for StepSize.
        var app = NewApplication();
        var settings = app.ActiveWorkspace.OptimizerSettings;
        settings.FletchSettings.MaxIterations = "x";
        Assert.Equal("OS0002", Assert.Single(app.ActiveWorkspace.Issues).Code);
        settings.ResetFletchSettings();
        Assert.Empty(app.ActiveWorkspace.Issues);
        settings.FletchSettings.StepSize = "x";
        Assert.Equal("OS0004", Assert.Single(app.ActiveWorkspace.Issues).Code);
    }

    [Fact]
    public void MinimumSufficientStatisticWarnsWhenBelowTheParameters()
    {
        // Groups has a minimum sufficient statistic of 2, equal to its two parameters, so there is
        // no warning. A third parameter puts the parameter count above the statistic.
        var app = ImportGroups();
        Assert.Equal(2, app.ActiveWorkspace.Model.MinimumSufficientStatistic);
        Assert.False(app.ActiveWorkspace.ShouldWarnMSS);
        AddParameter(app, "k");
        Assert.True(app.ActiveWorkspace.ShouldWarnMSS);
    }

    [Theory]
    [InlineData(false, false, "WorkspaceHasNoParameters")]
    [InlineData(true, false, "WorkspaceHasNoLikelihoods")]
    [InlineData(true, true, "WorkspaceHasErrors")]
    public async Task EstimateRefusesAnUnreadyWorkspace(bool parameter, bool likelihood, string key)
    {
        // The three cases fail at successive checks: no parameters, then no likelihoods, then
        // errors, where the lone category p does not sum to one. IsBusy must be false again after
        // the refusal.
        var app = NewApplication();
        if (parameter)
            AddParameter(app, "p");
        if (likelihood)
            AddLikelihood(app, false, "p");
        Assert.Equal(key, (await Assert.ThrowsAsync<ValidationException>(() => app.Estimate(default))).MessageKey);
        Assert.False(app.IsBusy);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-0.6)]
    [InlineData(-1.2)]
    public async Task ProfileLikelihoodBoundsOfABinomial(double shift)
    {
        // 30 of 50: the 95% profile-likelihood interval of p around 0.6, shifted to an estimate of 0 or below.
        var bounds = await ProfileLikelihoodEstimator.CalculateBoundsAsync(new NullMessageLogger(), new NullMessageLogger(),
            ProfileLikelihoodEstimator.Confidence05, null, [0.6 + shift], new Parameter("p", 0),
            v => -(30 * Math.Log(v[0] - shift) + 20 * Math.Log(1 - v[0] + shift)), new ManualResetEvent(true), default);
        // The bounds match to three decimals. With shift 0 they are the same 0.4617 and 0.7283
        // that EstimateRunsThroughTheDesktop checks for s1; with the negative shifts they move by
        // exactly the shift, so an estimate at zero or below is bounded like any other. The event
        // is created already signalled.
        Assert.Equal(0.46172 + shift, bounds.Lower.Value, 3);
        Assert.Equal(0.72827 + shift, bounds.Upper.Value, 3);
    }

    [Fact]
    public async Task EstimateFileOpensAndExports()
    {
        // Opening an estimate file gives a workspace holding that estimate and the model stored in
        // it. The CSV export writes name, estimate and standard error, with a newline after each
        // row. Exporting the estimate file, opening it and exporting again must give identical
        // text, covariance included.
        var app = NewApplication();
        await app.OpenWorkspace(TempFile("fit.cbruser-estimate", Estimate));
        var estimate = Assert.Single(app.ActiveWorkspace.Estimates);
        Assert.Equal("s1", Assert.Single(app.ActiveWorkspace.Model.Parameters).Name);
        estimate.ExportEstimatedValues(TempFile("values.csv"));
        Assert.Equal("Name,Estimate,StandardError\ns1,0.6,0.07\n", File.ReadAllText(TempFile("values.csv")));
        estimate.ExportEstimateFile(TempFile("first.cbruser-estimate"));
        await app.OpenWorkspace(TempFile("first.cbruser-estimate"));
        app.ActiveWorkspace.Estimates[0].ExportEstimateFile(TempFile("second.cbruser-estimate"));
        Assert.Equal(File.ReadAllText(TempFile("first.cbruser-estimate")), File.ReadAllText(TempFile("second.cbruser-estimate")));
        Assert.Contains("0.0048", File.ReadAllText(TempFile("second.cbruser-estimate")));
    }

    [Fact]
    public void WorkspaceTreeRenameRewritesTheUses()
    {
        // Renaming s1 to a through the tree rewrites every use: diff becomes a - s2, and groupA's
        // dead category becomes 1 - a. A rename to s2 clashes and is refused, and NewName goes
        // back to the current name a rather than keeping the rejected text.
        var app = ImportGroups();
        var tool = (UserWorkspaceTool)app.Tools[0];
        var s1 = tool.Parameters[0];
        s1.NewName = "a";
        tool.AcceptRename(s1);
        Assert.Equal("a - s2", app.ActiveWorkspace.Model.ConvenienceFunctions[0].Definition);
        Assert.Equal("1 - a", app.ActiveWorkspace.Model.Likelihoods[0].Categories[1].Probability);
        s1.NewName = "s2";
        Assert.Equal("RenameParameterNameInUse", Assert.Throws<ValidationException>(() => tool.AcceptRename(s1)).MessageKey);
        Assert.Equal("a", s1.NewName);
    }

    [Fact]
    public void IssuesListLeadsToTheIssue()
    {
        // CloseAllTabs runs first, so the later active document can only come from OpenDocument
        // following the issue to f. After NewWorkspace the list holds a single entry of severity
        // None.
        var app = NewApplication();
        var f = AddFunction(app, "f", "");
        app.CloseAllTabs();
        var tool = (UserIssuesTool)app.Tools[1];
        var issue = Assert.Single(tool.Issues);
        Assert.Equal("CF0001", issue.Code);
        app.OpenDocument(issue);
        Assert.Same(f, app.ActiveDocument.Source);
        app.NewWorkspace();
        Assert.Equal(ValidationIssueSeverity.None, Assert.Single(tool.Issues).Severity);
    }

    [Fact]
    public void LinksOpenDocumentsAndHistoryGoesBack()
    {
        // Documents are addressed as "kind/name" links. Back and forward move through the order in
        // which they were opened, and an unknown link throws UnknownLink.
        var app = ImportGroups();
        app.OpenDocumentByName("parameter/s1");
        app.OpenDocumentByName("likelihood/groupB");
        app.NavigateBackward();
        Assert.Equal("s1", ((ModelParameter)app.ActiveDocument.Source).Name);
        app.NavigateForward();
        Assert.Equal("groupB", ((ModelLikelihood)app.ActiveDocument.Source).Name);
        Assert.Equal("UnknownLink", Assert.Throws<ValidationException>(() => app.OpenDocumentByName("x/y")).MessageKey);
    }

    [Fact]
    public void PastedPartOfAModelIsRenamedAroundClashes()
    {
        // The pasted YAML clashes on both names. The parameter s1 becomes s3, the first free
        // number after s1 and s2, and the function diff becomes diff2. The pasted definition
        // raises no issue.
        var app = ImportGroups();
        app.PastePartialModel(new MemoryStream(Encoding.UTF8.GetBytes("parameters:\n- s1\nconvenience-functions:\n- diff: s1 * 2\n")));
        var model = app.ActiveWorkspace.Model;
        Assert.Equal(["s1", "s2", "s3"], model.Parameters.Select(p => p.Name));
        Assert.Equal("diff2", model.ConvenienceFunctions[1].Name);
        Assert.Empty(app.ActiveWorkspace.Issues);
    }

    [Fact]
    public void GridEditUndoesAndRedoes()
    {
        // The unit records the row's index and its state before the edit, so it is created and
        // opened before BeginEdit, and Close with true commits it. Undo then puts back Groups'
        // seed of 0.5, and Redo the edited 0.2.
        var app = ImportGroups();
        var rows = app.ActiveWorkspace.Model.AllParameters.Parameters;
        var row = (AllParametersRow)rows[0];
        var undo = new UndoManager();
        // Recorded as UndoService records an edit of a grid row.
        var unit = new ListItemEditParentUndoUnit(rows, 0, row.CurrentState);
        undo.Open(unit);
        row.BeginEdit();
        row.Seed = "0.2";
        row.EndEdit();
        undo.Close(unit, true);
        Assert.Equal("0.2", app.ActiveWorkspace.Model.Parameters[0].Seed);
        undo.Undo();
        Assert.Equal("0.5", app.ActiveWorkspace.Model.Parameters[0].Seed);
        undo.Redo();
        Assert.Equal("0.2", app.ActiveWorkspace.Model.Parameters[0].Seed);
    }

    [Fact]
    public async Task OpenedFileComesFirstInRecentFiles()
    {
        // Each open moves its file to the top of RecentWorkspaces, so the later file comes first.
        // Menu headers start with _1, _2: the underscore marks the WPF access key for the digit.
        var app = ImportGroups();
        var file = TempFile("recent.cbruser-workspace");
        app.Save(file);
        await app.OpenWorkspace(file);
        var other = TempFile("other.cbruser-workspace");
        app.Save(other);
        await app.OpenWorkspace(other);
        Assert.Equal([other, file], app.RecentWorkspaces.Take(2).Select(r => r.WorkspacePath));
        Assert.Equal(["_1", "_2"], app.RecentWorkspaces.Take(2).Select(r => r.MenuHeader.Split(' ')[0]));
    }

    [Fact]
    public void OptionsAndWindowsDialogsApply()
    {
        // MaxRecentFiles set in the options dialog reaches the settings service after
        // AcceptChanges. Windows lists a first, and activating it makes it the active document
        // again even though b was opened after it.
        var app = NewApplication(out var settings);
        var options = (OptionsOperation)app.OptionsOperation.StartNew();
        options.MaxRecentFiles = 5;
        options.AcceptChanges();
        Assert.Equal(5, settings.MaxRecentFiles);
        var a = AddParameter(app, "a");
        AddParameter(app, "b");
        var windows = (WindowsOperation)app.WindowsOperation.StartNew();
        windows.SelectedWindow = windows.Windows[0];
        windows.Activate();
        windows.AcceptChanges();
        Assert.Same(a, app.ActiveDocument.Source);
        app.CloseAllTabs();
        Assert.Empty(app.Documents);
    }

    [Fact]
    public async Task SettingsAndSessionAreKeptBetweenRuns()
    {
        // The session is written to YAML text and parsed again, as if read back from disk. OnExit
        // writes the settings to the shared folder, so the next application starts with WindowLeft
        // 12. The recovered workspace matches the original and still needs saving.
        var app = NewApplication(out var settings);
        app.ImportWorkspace(TempFile("groups.txt", Groups));
        app.WindowLeft = 12;
        var state = new YamlStream();
        state.Load(new StringReader(Yaml(app.ToData())));
        settings.OnExit();

        var next = NewApplication();
        Assert.Equal(12, next.WindowLeft);
        await next.RecoverSession(DataApplicationState.FromYaml(state.Documents[0].RootNode));
        Assert.Equal(Yaml(app.ActiveWorkspace.ToData()), Yaml(next.ActiveWorkspace.ToData()));
        Assert.True(next.ActiveWorkspace.NeedsSaving);
    }

    [Fact]
    public async Task FixedParameterHasNoCovarianceRow()
    {
        var app = NewApplication();
        // The inserted a: 0.25 is a fixed parameter in the estimate's model. The 1 by 1 covariance
        // belongs to s1 alone, so the CSV has one row and one column, both named s1.
        await app.OpenWorkspace(TempFile("fixed.cbruser-estimate", Estimate.Replace("  parameters:\n  - s1", "  parameters:\n  - a: 0.25\n  - s1")));
        app.ActiveWorkspace.Estimates[0].ExportCovariance(TempFile("covariance.csv"));
        Assert.Equal("Covariance,s1\ns1,0.0048\n", File.ReadAllText(TempFile("covariance.csv")));
    }

    [Fact]
    public void ContinuedVariableImportsItsText()
    {
        var app = NewApplication();
        // The definition continues on a new line, and the newline is kept in the imported text
        // rather than joined away.
        app.ImportWorkspace(TempFile("continued.txt", Groups.Replace("diff = s1 - s2;", "diff = s1 -\ns2;")));
        Assert.Equal("s1 -\ns2", app.ActiveWorkspace.Model.ConvenienceFunctions[0].Definition);
    }

    [Fact]
    public void RenamedParameterIsRewrittenInsideExp()
    {
        // Renaming the parameter itself, not through the tree, also rewrites its uses inside a
        // function call's argument.
        var app = NewApplication();
        var a = AddParameter(app, "a");
        var f = AddFunction(app, "f", "exp(a) + 1");
        a.Name = "b";
        Assert.Equal("exp(b) + 1", f.Definition);
    }

    [Fact]
    public void WorkspaceTreeKeepsOrdinalOrder()
    {
        // Parameters[1] is x, since B sorts before it, and x is renamed to a. The tree sorts
        // ordinally, so capitals come before lower case: B, C, a. Removing x, the object now named
        // a, from the model drops it from the tree.
        var app = NewApplication();
        var tool = (UserWorkspaceTool)app.Tools[0];
        AddParameter(app, "B");
        var x = AddParameter(app, "x");
        tool.Parameters[1].NewName = "a";
        tool.AcceptRename(tool.Parameters[1]);
        AddParameter(app, "C");
        Assert.Equal(["B", "C", "a"], tool.Parameters.Select(p => p.Name));
        app.ActiveWorkspace.Model.Parameters.Remove(x);
        Assert.Equal(["B", "C"], tool.Parameters.Select(p => p.Name));
    }

    [Theory]
    [InlineData("a:1:2", typeof(FormatException), 1)]
    [InlineData("\n\na", typeof(FormatException), 3)]
    [InlineData("a:x", typeof(FormatException), 1)]
    [InlineData("a: 1\nb:-1", typeof(OverflowException), 2)]
    public async Task CountsFileReaderRejectsABadLine(string text, Type exception, int line)
    {
        using var reader = new CountsFileReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        await Assert.ThrowsAsync(exception, async () => { while (await reader.ReadAsync() != null) { } });
        Assert.Equal(line, reader.LineNumber);
    }

    [Theory]
    [InlineData("a,3", false, "a|3")]
    [InlineData("a,,\"b\"", false, "a||\"b\"")]
    [InlineData("\"a\",3", true, "a|3")]
    [InlineData("\"a \\\"b\\\\\",3", true, "a \"b\\|3")]
    [InlineData("\"a,b\",3", true, "a,b|3")]
    [InlineData("\"a,3", true, null)]
    public async Task CsvFileReaderSplitsALine(string line, bool quotes, string values)
    {
        // Without quote handling, quote characters are ordinary text and empty fields stay empty.
        // With it, quotes are removed, commas inside them are kept, and a backslash escapes a
        // quote or another backslash. An unclosed quote throws FormatException.
        using var reader = new CsvFileReader(new MemoryStream(Encoding.UTF8.GetBytes(line)), quotes);
        if (values == null)
            await Assert.ThrowsAsync<FormatException>(() => reader.ReadAsync());
        else
            Assert.Equal(values, string.Join('|', await reader.ReadAsync()));
    }

    [Fact]
    public void EditOfAnAddedParameterNeedsSaving()
    {
        // The parameter added before the save must still mark the workspace when edited
        // afterwards, so change tracking covers parameters added after the workspace was created.
        var app = NewApplication();
        var k = AddParameter(app, "k");
        app.Save(TempFile("added.cbruser-workspace"));
        Assert.False(app.ActiveWorkspace.NeedsSaving);
        k.Seed = "0.2";
        Assert.True(app.ActiveWorkspace.NeedsSaving);
    }

    [Fact]
    public void OptimizerSettingsEditNeedsSaving()
    {
        // NeedsSaving compares the settings with the last saved state rather than only flagging
        // edits: turning covariance off and on again leaves nothing to save. After saving with
        // MaxIterations 7, a reset to the defaults is a change that needs saving.
        var app = NewApplication();
        var settings = app.ActiveWorkspace.OptimizerSettings;
        Assert.False(app.ActiveWorkspace.NeedsSaving);
        settings.CalculateCovariance = false;
        Assert.True(app.ActiveWorkspace.NeedsSaving);
        settings.CalculateCovariance = true;
        Assert.False(app.ActiveWorkspace.NeedsSaving);
        var file = TempFile("settings.cbruser-workspace");
        app.Save(file);
        settings.FletchSettings.MaxIterations = "7";
        Assert.True(app.ActiveWorkspace.NeedsSaving);
        app.Save(file);
        settings.ResetFletchSettings();
        Assert.True(app.ActiveWorkspace.NeedsSaving);
    }

    [Fact]
    public void PrecisionChoiceNeedsSaving()
    {
        // The same holds for the precision choice: switching custom precision on and off again
        // matches the saved state.
        var app = ImportGroups();
        var settings = app.ActiveWorkspace.OptimizerSettings;
        app.Save(TempFile("precision.cbruser-workspace"));
        settings.UseCustomPrecision = true;
        Assert.True(app.ActiveWorkspace.NeedsSaving);
        settings.UseCustomPrecision = false;
        Assert.False(app.ActiveWorkspace.NeedsSaving);
    }

    [Fact]
    public async Task RecoveredImportedWorkspaceHasNoFile()
    {
        // A session recovered from an imported workspace has no workspace file.
        var app = ImportGroups();
        var next = NewApplication();
        await next.RecoverSession(app.ToData());
        Assert.False(next.ActiveWorkspace.HasFile);
    }

    [Fact]
    public void OpeningAfterBackKeepsHistoryAndRestoresThePlace()
    {
        // The handler catches the place the s1 document is asked to return to. Opening groupA
        // after going back drops the forward entry for s2, but the back history still leads to the
        // same s1 document object.
        var app = ImportGroups();
        app.OpenDocumentByName("parameter/s1");
        var s1 = app.ActiveDocument;
        DocumentFragment restored = null;
        s1.FragmentNavigationRequested += (_, e) => restored = e.Fragment;
        app.OpenDocumentByName("parameter/s2");
        app.NavigateBackward();
        Assert.Equal(s1.Source.CurrentFragment, restored);
        app.OpenDocumentByName("likelihood/groupA");
        Assert.False(app.NavigateForwardCommand.CanExecute(null));
        app.NavigateBackward();
        Assert.Same(s1, app.ActiveDocument);
    }

    [Fact]
    public void ImportedModelClosesTheOldModelsDocumentsAndHistory()
    {
        // Importing a model closes every document of the previous model and clears the navigation
        // history, so back has nowhere to go.
        var app = ImportGroups();
        var file = TempFile("imported.cbruser-model");
        app.ActiveWorkspace.Model.Export(file);
        app.OpenDocumentByName("parameter/s1");
        app.OpenDocumentByName("parameter/s2");
        app.ActiveWorkspace.ImportModel(file);
        Assert.Empty(app.Documents);
        Assert.False(app.NavigateBackwardCommand.CanExecute(null));
    }

    // The estimate job through UserApplication.Estimate; WPF's one call in it is answered by
    // stubs/PresentationFramework (see TestAssembly.cs).
    static async Task<ModelEstimate> Estimated(string text, Action<WorkspaceModel> change = null)
    {
        // Imports the text, lets the caller change the model, runs a full estimate, and requires
        // exactly one finished estimate with a report.
        var app = NewApplication();
        app.ImportWorkspace(TempFile("estimated.txt", text));
        change?.Invoke(app.ActiveWorkspace.Model);
        await app.Estimate(default);
        var estimate = Assert.Single(app.ActiveWorkspace.Estimates);
        Assert.True(estimate.IsEstimationComplete);
        Assert.NotEmpty(estimate.Report);
        return estimate;
    }

    // An estimate and its standard error, to four decimals.
    static (double, double) Rounded(ModelEstimate estimate, string name)
    {
        // Math.Round with no mode given rounds midpoints to even.
        var value = estimate.Estimates.Single(v => v.Name == name);
        return (Math.Round(value.Estimate, 4), Math.Round(value.StandardError, 4));
    }

    /// <summary>
    /// Adds a request for a 5% profile of s1 ahead of the first count, putting back the "aliveA :
    /// 30" line that the Replace removes.
    /// </summary>
    const string ProfileRequest = "profileLikelihoodRequests\ns1 = 0.05;\n\naliveA : 30";

    [Fact]
    public async Task EstimateRunsThroughTheDesktop()
    {
        // From Groups, s1 = 30/50 = 0.6 with standard error sqrt(0.6 * 0.4 / 50) ≈ 0.0693. Since
        // the groups share no parameter, diff = s1 - s2 has standard error sqrt(0.0048 + 0.3 * 0.7
        // / 40) = sqrt(0.01005) ≈ 0.1002. The profile interval for s1 is the one
        // ProfileLikelihoodBoundsOfABinomial checks, and the residuals follow category order.
        var estimate = await Estimated(Groups.Replace("aliveA : 30", ProfileRequest));
        Assert.Equal((0.6, 0.0693), Rounded(estimate, "s1"));
        Assert.Equal(0.1002, Rounded(estimate, "diff").Item2);
        var profile = Assert.Single(estimate.ProfileLikelihoodEstimates);
        Assert.Equal(("s1", 0.4617, 0.7283), (profile.Name, Math.Round(profile.LowerBound, 4), Math.Round(profile.UpperBound, 4)));
        Assert.True(estimate.IsProfileLikelihoodEstimateComplete);
        Assert.Equal(["aliveA", "deadA", "aliveB", "deadB"], estimate.Residuals.Select(r => r.Category));
    }

    [Fact]
    public async Task FixedParameterGetsNoProfileLikelihood()
    {
        // s1 is fixed at 0.5, so only s2 is estimated: 12/40 = 0.3, with standard error sqrt(0.3 *
        // 0.7 / 40) ≈ 0.0725. The profile request names the fixed s1, and no profile is produced.
        var estimate = await Estimated(Groups.Replace("aliveA : 30", ProfileRequest), model =>
        {
            model.Parameters[0].ParameterType = ParameterType.Fixed;
            model.Parameters[0].FixedValue = "0.5";
        });
        Assert.Equal((0.3, 0.0725), Rounded(estimate, "s2"));
        Assert.Empty(estimate.ProfileLikelihoodEstimates);
    }

    [Fact]
    public async Task ContinuedProbabilityIsImportedWhole()
    {
        // Of 100, first takes 40, so p1 = 0.4. Second is (1 - p1) * p2 = 0.6 * p2 = 0.3, so p2 =
        // 0.5, which also makes miss 0.3, matching never. These values depend on reading the
        // second probability across both lines.
        var estimate = await Estimated("""
            parameters
            p1, p2;

            variables
            miss = (1 - p1) * (1 - p2);

            likelihood "detection"
            first, p1,
            second, (1 - p1) *
                    p2,                 # a formula may continue on the next line
            never, miss;

            optimizer
            fletch;

            parameterSeeds
            p1 = 0.5,
            p2 = 0.5;

            first : 40
            second : 30
            never : 30
            """);
        Assert.Equal(0.4, Rounded(estimate, "p1").Item1);
        Assert.Equal(0.5, Rounded(estimate, "p2").Item1);
    }

    [Fact]
    public async Task CategoriesOverOneDenominatorSumToOne()
    {
        // The three categories share the denominator d, so they sum to one. Counts of 50, 30 and
        // 20 out of 100 give exp(a) / d = 0.5 and 1 / d = 0.2, so exp(a) = 2.5 and a = ln 2.5 ≈
        // 0.9163; likewise exp(b) = 1.5 and b = ln 1.5 ≈ 0.4055. The counts come from a
        // categoryCounts block instead of label : count lines.
        var estimate = await Estimated("""
            parameters
            a, b;

            variables
            d = 1 + exp(a) + exp(b);

            likelihood "outcome"
            one, exp(a) / d,
            two, exp(b) / d,
            three, 1 / d;

            optimizer
            fletch;

            parameterSeeds
            a = 0, b = 0;

            categoryCounts
            one, 50, two, 30, three, 20;
            """);
        Assert.Equal(0.9163, Rounded(estimate, "a").Item1);
        Assert.Equal(0.4055, Rounded(estimate, "b").Item1);
    }

    [Fact]
    public void AddingADataSourceTwiceIsRejected()
    {
        // Adding the same file a second time is refused with DuplicateDataSourceError, and the
        // first source stays the only one.
        var sources = ImportGroups().ActiveWorkspace.DataSources;
        var file = TempFile("twice.txt", "aliveA: 3\n");
        var first = (DataSourceOperation)sources.AddDataSourceOperation.StartNew();
        first.Filename = file;
        first.AcceptChanges();
        var second = (DataSourceOperation)sources.AddDataSourceOperation.StartNew();
        second.Filename = file;
        Assert.Equal("DuplicateDataSourceError", Assert.Throws<ValidationException>(second.AcceptChanges).MessageKey);
        Assert.Single(sources.DataSources);
    }

    [Fact]
    public void ParameterAddedWhileAGridRowIsPendingGetsItsOwnRow()
    {
        // AddNew leaves a pending row. Adding k through the dialog must not fill that row, so
        // afterwards the grid's rows match the model's parameters one for one.
        var app = ImportGroups();
        var rows = app.ActiveWorkspace.Model.AllParameters.Parameters;
        rows.AddNew();
        AddParameter(app, "k");
        Assert.Equal(app.ActiveWorkspace.Model.Parameters, rows.Select(r => r.Item));
    }

    [Fact]
    public void ClearedGridIsReset()
    {
        // Clearing raises a single Reset change instead of one deletion per row.
        var rows = ImportGroups().ActiveWorkspace.Model.AllParameters.Parameters;
        var changes = new List<ListChangedType>();
        rows.ListChanged += (_, e) => changes.Add(e.ListChangedType);
        rows.Clear();
        Assert.Equal([ListChangedType.Reset], changes);
    }

    [Fact]
    public async Task CsvFileWithAnUpperCaseExtensionOpensAsCsv()
    {
        // The extension check ignores case, so a .CSV file gets CSV settings.
        var operation = (DataSourceOperation)ImportGroups().ActiveWorkspace.DataSources.AddDataSourceOperation.StartNew();
        await operation.Open(TempFile("opened.CSV", "aliveA,4\n"));
        Assert.IsType<CsvDataSourceSettings>(operation.Settings);
    }

    [Fact]
    public void SelectingADataSourceRequeriesRemoveAndImport()
    {
        // Selecting a source must requery both commands that depend on a selection, each once,
        // with remove before import.
        var workspace = NewApplication().ActiveWorkspace;
        var sources = workspace.DataSources;
        var requeried = new List<object>();
        sources.RemoveSelectedDataSourceCommand.CanExecuteChanged += (command, _) => requeried.Add(command);
        sources.ImportSelectedDataSourceCommand.CanExecuteChanged += (command, _) => requeried.Add(command);
        sources.SelectedDataSource = new WorkspaceDataSource(workspace);
        Assert.Equal([sources.RemoveSelectedDataSourceCommand, sources.ImportSelectedDataSourceCommand], requeried);
    }

    [Fact]
    public void IssuesPaneShownAgainFollowsTheWorkspace()
    {
        // Hiding the pane, starting a new workspace and showing the pane again must show the new
        // workspace's issues, not f's.
        var app = NewApplication();
        AddFunction(app, "f", "");
        var tool = (UserIssuesTool)app.Tools[1];
        tool.Hide();
        app.NewWorkspace();
        app.ShowIssues();
        Assert.Equal(ValidationIssueSeverity.None, Assert.Single(tool.Issues).Severity);
    }

    public record Built(string Name);

    [Fact]
    public void BuilderBuildsTheTargetWithItsParameter()
    {
        // Built needs a string that is not registered, so its Name can only come from the argument
        // passed to Build.
        var services = new ServiceCollection();
        services.AddTransient<Built>();
        services.AddBuilder<Built, string>();
        var builder = services.BuildServiceProvider().GetRequiredService<IBuilder<Built, string>>();
        Assert.Equal("groups", builder.Build("groups").Name);
    }

    [Fact]
    public async Task PackageLeavesOutACovarianceThatFailed()
    {
        // s2 is in no likelihood, so the covariance matrix is singular.
        var estimate = await Estimated(Groups.Replace("aliveB, s2,\ndeadB, 1 - s2;", "aliveB, s1,\ndeadB, 1 - s1;"));
        // Both groups now estimate s1, and the written package must have no covariance.csv entry.
        estimate.ExportEstimatePackage(TempFile("package.zip"));
        using var package = System.IO.Compression.ZipFile.OpenRead(TempFile("package.zip"));
        Assert.DoesNotContain("covariance.csv", package.Entries.Select(e => e.Name));
    }

    [Fact]
    public async Task EmptySeedIsKeptOnSaveAndOpen()
    {
        // An empty seed on a generic parameter is kept as empty text through save and open, rather
        // than replaced by a default.
        var app = NewApplication();
        AddParameter(app, "k").Seed = "";
        var file = TempFile("empty-seed.cbruser-workspace");
        app.Save(file);
        await app.OpenWorkspace(file);
        var k = Assert.Single(app.ActiveWorkspace.Model.Parameters);
        Assert.Equal(("k", ParameterType.Generic, ""), (k.Name, k.ParameterType, k.Seed));
    }

    [Fact]
    public async Task EstimateFileNumbersReadTheSameUnderADecimalComma()
    {
        // Under de-DE, decimals are written with a comma, yet numbers in the estimate file must
        // still read and write with a point. The culture is restored in finally so that later
        // tests run under the original one.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var app = NewApplication();
            await app.OpenWorkspace(TempFile("comma.cbruser-estimate", Estimate.Replace("aic: 4", "aic: 4.5").Replace("groupA: -2", "groupA: -2.5").Replace("residual: 0", "residual: 0.5")));
            var estimate = app.ActiveWorkspace.Estimates[0];
            Assert.Equal((4.5, -2.5, 0.0048), (estimate.AkaikeInformationCriterion, estimate.LogLikelihoods[0].LogLikelihood, estimate.ToData().CovarianceMatrix[0, 0]));
            Assert.Equal((0.6, 0.46, 0.5), (estimate.Estimates[0].Estimate, estimate.ProfileLikelihoodEstimates[0].LowerBound, estimate.Residuals[0].AnscombeResidual));
            estimate.ExportEstimateFile(TempFile("comma-saved.cbruser-estimate"));
            Assert.Contains("aic: 4.5", File.ReadAllText(TempFile("comma-saved.cbruser-estimate")));
            Assert.Contains("estimate: 0.6", File.ReadAllText(TempFile("comma-saved.cbruser-estimate")));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task CsvExportWritesPointDecimalsUnderADecimalComma()
    {
        // The file is opened under the original culture, and only the exports run under the
        // decimal comma.
        var app = NewApplication();
        await app.OpenWorkspace(TempFile("point.cbruser-estimate", Estimate));
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            app.ActiveWorkspace.Estimates[0].ExportEstimatedValues(TempFile("point.csv"));
            app.ActiveWorkspace.Estimates[0].ExportCovariance(TempFile("point-covariance.csv"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal("Name,Estimate,StandardError\ns1,0.6,0.07\n", File.ReadAllText(TempFile("point.csv")));
        Assert.Equal("Covariance,s1\ns1,0.0048\n", File.ReadAllText(TempFile("point-covariance.csv")));
    }

    [Fact]
    public void MissingOperandAndTheTermAfterItArePlacedInTheText()
    {
        // "* k" gives two issues: one at (0, 0), the empty place before the operator where the
        // operand is missing, and one at (2, 1), covering the one-character name k at index 2.
        var app = NewApplication();
        AddFunction(app, "f", "* k");
        Assert.Equal([(0, 0), (2, 1)], app.ActiveWorkspace.Issues.Select(i => ((int, int))((DocumentFragment)i.DocumentSource).Fragment));
    }

    [Fact]
    public void MutualReferenceStaysAnIssueUntilItEnds()
    {
        // f and g refer to each other, which gives a single CF0002 issue. f = 2 * g still closes
        // the loop, and only a constant for f ends it.
        var app = NewApplication();
        var f = AddFunction(app, "f", "g");
        AddFunction(app, "g", "f");
        Assert.Equal("CF0002", Assert.Single(app.ActiveWorkspace.Issues).Code);
        f.Definition = "2 * g";
        Assert.Equal("CF0002", Assert.Single(app.ActiveWorkspace.Issues).Code);
        f.Definition = "2";
        Assert.Empty(app.ActiveWorkspace.Issues);
    }
}
