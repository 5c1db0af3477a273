/*
 * Reads and writes a comma-and-semicolon separated workspace text format, turning it into a
 * Workspace (a model of parameters, convenience functions and likelihoods, plus optimizer
 * settings) and writing one back out. Import parses the file once into headed sections, then
 * builds parameters first, then convenience functions and likelihoods that look parameters up by
 * name, and finishes initialization only after everything is added. Profile-likelihood requests
 * are shared by parameters and convenience functions and are matched to each by name. Export
 * writes the sections in a fixed order, each ending with ';' and a blank line, with category
 * counts written last.
 */
using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Extensions;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UserLib;

namespace WELROREL.User.Desktop.Model;

public static partial class LegacyWorkspace
{
    public static Workspace Import(IMessenger messenger, string path)
    {
        // The reader is disposed when Import returns, after the parser has consumed the whole file
        // and before any model objects are built from the parsed sections.
        using var reader = new StreamReader(path);
        var workspaceReader = new WorkspaceFileReader(reader);
        var workspaceParser = new WorkspaceParser();
        workspaceParser.Parse(workspaceReader);
        // The model and optimizer settings are built from the same parsed sections. The file must
        // hold exactly one "parameters", "variables" and "optimizer" section, because the
        // importers use Single for those headings.
        return new Workspace(path,
            ImportModel(messenger, workspaceParser),
            ImportOptimizerSettings(messenger, workspaceParser));
    }

    public static void Export(Workspace workspace, string path)
    {
        // StreamWriter on a path creates the file or overwrites an existing one. The section order
        // below is the order of the output file.
        using var writer = new StreamWriter(path);
        ExportParameters(writer, workspace.Model.Parameters);
        ExportVariables(writer, workspace.Model.ConvenienceFunctions);
        ExportLikelihoods(writer, workspace.Model.Likelihoods);
        ExportOptimizer(writer, workspace.OptimizerSettings);
        ExportParameterSeeds(writer, workspace.Model.Parameters);
        ExportProfileLikelihoods(writer, workspace.Model);
        ExportCounts(writer, workspace.Model.Likelihoods);
    }

    #region Import
    /// <summary>
    /// Parameters go in first because ImportLikelihoodCategories resolves abundance parameters
    /// through newModel.Parameters. The model and each function and likelihood stay in BeginInit
    /// until all three collections are filled, so the EndInit calls run with every name already
    /// present.
    /// </summary>
    private static WorkspaceModel ImportModel(IMessenger messenger, WorkspaceParser parser)
    {
        var workspaceModel = new WorkspaceModel(messenger);
        workspaceModel.BeginInit();
        workspaceModel.Parameters
            .AddRange(ImportParameters(messenger, parser));
        workspaceModel.ConvenienceFunctions
            .AddRange(ImportConvenienceFunctions(workspaceModel, parser));
        workspaceModel.Likelihoods
            .AddRange(ImportLikelihoods(workspaceModel, parser));
        foreach (var function in workspaceModel.ConvenienceFunctions)
        {
            function.EndInit();
        }
        foreach (var likelihood in workspaceModel.Likelihoods)
        {
            likelihood.EndInit();
        }
        workspaceModel.EndInit();
        return workspaceModel;
    }
    /// <summary>
    /// Seeds and profile-likelihood requests are optional sections, so SingleOrDefault is used and
    /// a null section is skipped. Each parameter comes from the first line of one component of the
    /// "parameters" section.
    /// </summary>
    private static IEnumerable<ModelParameter> ImportParameters(IMessenger messenger, WorkspaceParser parser)
    {
        var parametersSection = parser.WorkspaceSections
            .Single(s => s.Heading == "parameters");
        var parameterSeedSection = parser.WorkspaceSections
            .SingleOrDefault(s => s.Heading == "parameterSeeds");
        var profileLikelihoodSection = parser.WorkspaceSections
            .SingleOrDefault(s => s.Heading == "profileLikelihoodRequests");
        var parameters = new List<ModelParameter>(parametersSection
            .SectionComponents.Select(c => new ModelParameter(messenger, c.ComponentLines[0].Content)));
        if (parameterSeedSection is not null)
        {
            foreach (var seedComponent in parameterSeedSection.SectionComponents)
            {
                // A seed line such as "k = 0.5" splits on '=' into "k " and " 0.5". Both halves
                // are trimmed, so the parameter named "k" gets the seed "0.5".
                var components = seedComponent.ComponentLines[0].Content.Split('=');
                parameters
                    .Find(p => p.Name == components[0].Trim())!
                    .Seed = components[1].Trim();
            }
        }
        if (profileLikelihoodSection is not null)
        {
            foreach (var profileLikelihoodComponent in profileLikelihoodSection.SectionComponents)
            {
                var components = profileLikelihoodComponent.ComponentLines[0].Content.Split('=');
                // Only the exact texts "0.01", "0.05" and "0.10" set a confidence flag; any other
                // level, such as "0.1", is ignored. A request whose name matches no parameter is
                // also skipped here, since it may belong to a convenience function.
                switch (components[1].Trim())
                {
                    case "0.01":
                        if (parameters.FirstOrDefault(p => p.Name == components[0].Trim()) is ModelParameter p01)
                        {
                            p01.CalculateConfidence01 = true;
                        }
                        break;
                    case "0.05":
                        if (parameters.FirstOrDefault(p => p.Name == components[0].Trim()) is ModelParameter p05)
                        {
                            p05.CalculateConfidence05 = true;
                        }
                        break;
                    case "0.10":
                        if (parameters.FirstOrDefault(p =>  p.Name == components[0].Trim()) is ModelParameter p10)
                        {
                            p10.CalculateConfidence10 = true;
                        }
                        break;
                }
            }
        }
        return parameters;
    }
    /// <summary>
    /// This is a lazy iterator, so each function is created while AddRange enumerates it. For every
    /// variable, the whole profile-likelihood section is scanned again, and only entries whose
    /// trimmed name equals the variable name set its flags.
    /// </summary>
    private static IEnumerable<ModelConvenienceFunction> ImportConvenienceFunctions(WorkspaceModel newModel, WorkspaceParser parser)
    {
        var profileLikelihoodSection = parser.WorkspaceSections
            .SingleOrDefault(s => s.Heading == "profileLikelihoodRequests");
        var variablesSection = parser.WorkspaceSections
            .Single(s => s.Heading == "variables");
        foreach (var variableComponent in variablesSection.SectionComponents)
        {
            // Only the first line is split on '='. Any '=' after the second part is not carried
            // into components[1], while continuation lines are taken whole.
            var components = variableComponent.ComponentLines[0].Content.Split('=');
            var name = components[0].Trim();
            // The first line's text after '=' is joined with the content of the continuation
            // lines. For "x = a + b", the name is "x" and the definition is "a + b".
            var definition = string.Join('\n', 
                new [] { components[1].Trim() }.Concat(
                    variableComponent.ComponentLines.Skip(1).Select(l => l.Content)));
            var newConvenienceFunction = new ModelConvenienceFunction(newModel, name);
            newConvenienceFunction.BeginInit();
            newConvenienceFunction.Definition = definition;
            if (profileLikelihoodSection is not null)
            {
                foreach (var profileLikelihoodComponent in profileLikelihoodSection.SectionComponents)
                {
                    var profileLikelihoodComponents = profileLikelihoodComponent.ComponentLines[0].Content.Split('=');
                    if (profileLikelihoodComponents[0].Trim() == name)
                    {
                        switch (profileLikelihoodComponents[1].Trim())
                        {
                            case "0.01":
                                newConvenienceFunction.CalculateConfidence01 = true;
                                break;
                            case "0.05":
                                newConvenienceFunction.CalculateConfidence05 = true;
                                break;
                            case "0.10":
                                newConvenienceFunction.CalculateConfidence10 = true;
                                break;
                        }
                    }
                }
            }
            yield return newConvenienceFunction;
        }
    }
    /// <summary>
    /// categoryMap collects every category across all likelihoods by name, so the "categoryCounts"
    /// section can be applied after all likelihoods exist. Category names must be unique across
    /// likelihoods, because Dictionary.Add throws on a repeated key.
    /// </summary>
    private static IEnumerable<ModelLikelihood> ImportLikelihoods(WorkspaceModel newModel, WorkspaceParser parser)
    {
        var newLikelihoods = new List<ModelLikelihood>();
        var categoryMap = new Dictionary<string, LikelihoodCategory>();
        foreach (var section in parser.WorkspaceSections)
        {
            if (IsLikelihoodSection(section, out var likelihoodName, out var likelihoodComponents))
            {
                var newLikelihood = new ModelLikelihood(
                    newModel,
                    likelihoodName);
                newLikelihood.BeginInit();
                newLikelihood.Categories.AddRange(
                    ImportLikelihoodCategories(categoryMap,
                        newModel,
                        newLikelihood, likelihoodComponents,
                        out var abundanceParameter));
                // A likelihood has abundance exactly when its category list ended with an
                // abundance entry. The resolved parameter is also retyped as an Abundance
                // parameter.
                newLikelihood.HasAbundance = abundanceParameter is not null;
                newLikelihood.AbundanceParameter = abundanceParameter;
                if (abundanceParameter is not null)
                {
                    abundanceParameter.ParameterType = ParameterType.Abundance;
                }
                newLikelihoods.Add(newLikelihood);
            }
        }
        var countsSection = parser.WorkspaceSections
            .SingleOrDefault(s => s.Heading == "categoryCounts");
        if (countsSection is not null)
        {
            // The counts section alternates name and count components, so Chunk(2) pairs them. For
            // components "alive", "12", "dead", "3", the category "alive" gets "12" and "dead"
            // gets "3". The name must already be in categoryMap, or the indexer throws.
            foreach (var countsComponents in countsSection.SectionComponents.Chunk(2))
            {
                var categoryName = countsComponents[0].ComponentLines[0].Content;
                var categoryCounts = countsComponents[1].ComponentLines[0].Content;
                categoryMap[categoryName].Counts = categoryCounts ?? "0";
            }
        }
        return newLikelihoods;
    }
    /// <summary>
    /// Two heading forms are accepted. In one, the heading is exactly "likelihood" and the quoted
    /// name starts the first component. In the other, the heading begins with "likelihood" and
    /// holds the quoted name itself. Any other section returns false with an empty name and list.
    /// </summary>
    private static bool IsLikelihoodSection(WorkspaceSection section, [NotNullWhen(true)] out string likelihoodName,
        [NotNullWhen(true)] out List<SectionComponent> likelihoodComponents)
    {
        if (section.Heading == "likelihood")
        {
            // The first component's lines are joined with spaces so that a name and a first
            // category split across lines are matched as one text.
            var fullCategory = string.Join(' ', section
                .SectionComponents[0]
                .ComponentLines
                .Select(l => l.Content));
            // For the text "Survival" alive, group 1 is Survival and group 2 is " alive". The name
            // is then "Survival" and the rebuilt first component holds just "alive", so the
            // category parser sees the same list as in the heading form.
            var match = LikelihoodNameComponentRegex().Match(fullCategory);
            if (match.Success)
            {
                likelihoodName = match.Groups[1].Value.Trim();
                var categoryComponent = match.Groups[2].Value.Trim();
                var firstComponent = new SectionComponent
                {
                    ComponentLines =
                    [
                        new ComponentLine
                        {
                            Content = categoryComponent
                        }
                    ]
                };
                likelihoodComponents = [firstComponent, ..section.SectionComponents.Skip(1)];
                return true;
            }
        }
        else if (section.Heading.StartsWith("likelihood"))
        {
            // For the heading likelihood "Survival", the substring from the first quote is
            // "Survival" with its quotes, and removing the quotes leaves Survival.
            likelihoodName = section.Heading.Substring(section.Heading.IndexOf('"')).Replace("\"", string.Empty);
            likelihoodComponents = section.SectionComponents;
            return true;
        }
        likelihoodName = string.Empty;
        likelihoodComponents = [];
        return false;
    }
    /// <summary>
    /// Group 1 captures the text between the first pair of double quotes, and group 2 captures
    /// everything after the closing quote.
    /// </summary>
    [GeneratedRegex(/* language=regex */ @"""([^""]+)""(.*)", RegexOptions.Compiled)]
    private static partial Regex LikelihoodNameComponentRegex();
    /// <summary>
    /// States of the category parser. Start expects a category name or an empty marker. Probability
    /// expects that category's expression. AbundanceProbability consumes one component.
    /// AbundanceParameter expects a parameter name.
    /// </summary>
    private enum CategoryParserState
    {
        Start,
        Probability,
        AbundanceProbability,
        AbundanceParameter
    }
    /// <summary>
    /// Components are read as name/probability pairs. An empty name component switches to the
    /// abundance tail. For example, [alive, p, dead, 1-p, "", q, N] yields categories alive with
    /// probability p and dead with 1-p, passes over q, and resolves N as the abundance parameter. N
    /// must name an existing parameter, or First throws.
    /// </summary>
    private static IEnumerable<LikelihoodCategory> ImportLikelihoodCategories(Dictionary<string, LikelihoodCategory> categoryMap,
        WorkspaceModel newModel, ModelLikelihood newLikelihood,
        List<SectionComponent> components,
        out ModelParameter? abundanceParameter)
    {
        var categories = new List<LikelihoodCategory>();
        var state = CategoryParserState.Start;
        string categoryName = string.Empty;
        abundanceParameter = null;
        foreach (var component in components)
        {
            switch (state)
            {
                case CategoryParserState.Start:
                    if (string.IsNullOrEmpty(component.ComponentLines[0].Content))
                    {
                        state = CategoryParserState.AbundanceProbability;
                        continue;
                    }
                    categoryName = component.ComponentLines[0].Content;
                    state = CategoryParserState.Probability;
                    break;
                case CategoryParserState.Probability:
                    var newCategory = new LikelihoodCategory(newModel, newLikelihood, categoryName);
                    newCategory.BeginInit();
                    // A multi-line probability keeps its line breaks, with each component line
                    // becoming one line of the expression.
                    newCategory.Probability = string.Join('\n', component.ComponentLines.Select(l => l.Content));
                    categories.Add(newCategory);
                    categoryMap.Add(categoryName, newCategory);
                    state = CategoryParserState.Start;
                    break;
                case CategoryParserState.AbundanceProbability:
                    state = CategoryParserState.AbundanceParameter;
                    continue;
                case CategoryParserState.AbundanceParameter:
                    abundanceParameter = newModel.Parameters.First(p => p.Name == component.ComponentLines[0].Content);
                    state = CategoryParserState.Start;
                    break;
            }
        }
        return categories;
    }
    private static WorkspaceOptimizerSettings ImportOptimizerSettings(IMessenger messenger, WorkspaceParser parser)
    {
        var optimizerSection = parser.WorkspaceSections
            .Single(s => s.Heading == "optimizer");
        var optimizerSettings = new WorkspaceOptimizerSettings(messenger);
        // The first component is passed over; Export writes "fletch" there. Unknown keys are
        // ignored, and yes/no options are true only for the exact text "yes".
        foreach (var component in optimizerSection.SectionComponents.Skip(1))
        {
            var componentParts = component.ComponentLines[0].Content.Split('=');
            switch (componentParts[0].Trim())
            {
                case "usePreviousEstimatesAsSeeds":
                    optimizerSettings.UsePreviousAsSeeds = componentParts[1].Trim() == "yes";
                    break;
                case "calculateCovariance":
                    optimizerSettings.CalculateCovariance = componentParts[1].Trim() == "yes";
                    break;
                case "maxIterations":
                    // A value that does not parse leaves the default setting in place. One that
                    // does parse is stored back as text in "g" format, so "1000" stays "1000" and
                    // "1e-6" becomes "1E-06".
                    if (!int.TryParse(componentParts[1].Trim(), out var maxIterations))
                    {
                        break;
                    }
                    optimizerSettings.FletchSettings.MaxIterations = maxIterations.ToString("g");
                    break;
                case "precision":
                    if (!double.TryParse(componentParts[1].Trim(), out var precision))
                    {
                        break;
                    }
                    optimizerSettings.FletchSettings.Precision = precision.ToString("g");
                    break;
                case "stepSize":
                    if (double.TryParse(componentParts[1].Trim(), out var stepSize))
                    {
                        optimizerSettings.FletchSettings.StepSize = stepSize.ToString("g");
                    }
                    break;
            }
        }
        return optimizerSettings;
    }
    #endregion

    #region Export
    /// <summary>
    /// All parameter names go on one line, separated by ", ". With no parameters, the section is
    /// written as just "parameters;".
    /// </summary>
    private static void ExportParameters(StreamWriter writer, IEnumerable<ModelParameter> parameters)
    {
        var parameterText = string.Join(", ", parameters.Select(p => p.Name));
        writer.Write("parameters");
        if (parameterText != string.Empty)
        {
            writer.WriteLine();
            writer.Write(parameterText);
        }
        writer.WriteLine(';');
        writer.WriteLine();
    }
    private static void ExportVariables(StreamWriter writer, IEnumerable<ModelConvenienceFunction> convenienceFunctions)
    {
        // Functions are written one per line as "name = expression", separated by ",\r\n", using
        // the parsed expression's equation text instead of the raw Definition.
        var variablesText = string.Join(",\r\n", convenienceFunctions.Select(f =>
            f.Name + " = " + f.DefinitionExpression?.ToEquationString() ?? string.Empty));
        writer.Write("variables");
        if (variablesText != string.Empty)
        {
            writer.WriteLine();
            writer.Write(variablesText);
        }
        writer.WriteLine(';');
        writer.WriteLine();
    }
    private static void ExportLikelihoods(StreamWriter writer, IEnumerable<ModelLikelihood> likelihoods)
    {
        foreach (var likelihood in likelihoods)
        {
            // Each category is written as "label, expression", one per line. The name is quoted
            // after the heading, which is the heading form that IsLikelihoodSection reads back.
            var likelihoodText = string.Join(",\r\n", likelihood.Categories
                .Select(c => c.Label + ", " + c.ProbabilityExpression?.ToEquationString() ?? string.Empty));
            writer.Write("likelihood");
            writer.Write(" \"");
            writer.Write(likelihood.Name);
            writer.Write('"');
            if (likelihoodText != string.Empty)
            {
                writer.WriteLine();
                writer.Write(likelihoodText);
            }
            // The abundance tail is written as an empty entry between two commas, then the
            // abundance probability, then the parameter name. On import, that empty entry is what
            // moves the category parser into its abundance states.
            if (likelihood.HasAbundance)
            {
                writer.WriteLine(',');
                writer.Write(", ");
                writer.Write(likelihood.AbundanceProbability);
                writer.Write(", ");
                writer.Write(likelihood.AbundanceParameter!.Name!);
            }
            writer.WriteLine(';');
            writer.WriteLine();
        }
    }
    private static void ExportOptimizer(StreamWriter writer, WorkspaceOptimizerSettings optimizerSettings)
    {
        // "fletch" is written as the first component, which ImportOptimizerSettings passes over.
        // The first option follows it on the same line, and every later option starts on a new
        // line after a comma.
        writer.WriteLine("optimizer");
        writer.Write("fletch");
        writer.Write(", ");
        writer.Write("usePreviousEstimatesAsSeeds");
        writer.Write(" = ");
        writer.Write(optimizerSettings.UsePreviousAsSeeds ? "yes" : "no");
        WriteOptimizerOption(writer, "calculateCovariance", optimizerSettings.CalculateCovariance ? "yes" : "no");
        WriteOptimizerOption(writer, "maxIterations", optimizerSettings.FletchSettings.MaxIterations);
        WriteOptimizerOption(writer, "precision", optimizerSettings.FletchSettings.Precision);
        WriteOptimizerOption(writer, "stepSize", optimizerSettings.FletchSettings.StepSize);
        writer.WriteLine(';');
        writer.WriteLine();
    }
    /// <summary>
    /// The comma goes before each option rather than after, so the last option is followed directly
    /// by the closing ';' that ExportOptimizer writes.
    /// </summary>
    private static void WriteOptimizerOption(StreamWriter writer, string optionName, string optionValue)
    {
        writer.WriteLine(',');
        writer.Write(optionName);
        writer.Write(" = ");
        writer.Write(optionValue);
    }
    private static void ExportParameterSeeds(StreamWriter writer, IEnumerable<ModelParameter> parameters)
    {
        // Every parameter is written, including ones whose Seed is empty, giving a line such as "k
        // = ".
        var parameterSeedsText = string.Join(",\r\n", parameters.Select(p => p.Name + " = " + p.Seed));
        writer.Write("parameterSeeds");
        if (parameterSeedsText != string.Empty)
        {
            writer.WriteLine();
            writer.Write(parameterSeedsText);
        }
        writer.WriteLine(';');
        writer.WriteLine();
    }
    /// <summary>
    /// Parameter requests come before function requests. One name can produce up to three lines,
    /// for example "k = 0.01,\r\nk = 0.10" when the 0.01 and 0.10 flags are set.
    /// </summary>
    private static void ExportProfileLikelihoods(StreamWriter writer, WorkspaceModel model)
    {
        var profileParameterText = model.Parameters
            .SelectMany(p =>
                GetProfileLikelihoodRequests(p.Name, p.CalculateConfidence01, p.CalculateConfidence05, p.CalculateConfidence10));
        var profileFunctionText = model.ConvenienceFunctions
            .SelectMany(f =>
                GetProfileLikelihoodRequests(f.Name, f.CalculateConfidence01, f.CalculateConfidence05, f.CalculateConfidence10));
        var profileLikelihoodText = string.Join(",\r\n", profileParameterText.Concat(profileFunctionText));
        writer.Write("profileLikelihoodRequests");
        if (profileLikelihoodText != string.Empty)
        {
            writer.WriteLine();
            writer.Write(profileLikelihoodText);
        }
        writer.WriteLine(';');
        writer.WriteLine();
    }
    /// <summary>
    /// The levels are written as the same texts that the importers match, so a saved flag is
    /// restored on the next import.
    /// </summary>
    private static IEnumerable<string> GetProfileLikelihoodRequests(string name,
        bool calculate01, bool calculate05, bool calculate10)
    {
        if (calculate01)
        {
            yield return name + " = 0.01";
        }
        if (calculate05)
        {
            yield return name + " = 0.05";
        }
        if (calculate10)
        {
            yield return name + " = 0.10";
        }
    }
    /// <summary>
    /// Counts are written without a heading or a closing ';', as one "label : counts" line per
    /// category of every likelihood, in likelihood order.
    /// </summary>
    private static void ExportCounts(StreamWriter writer, IEnumerable<ModelLikelihood> likelihoods)
    {
        writer.WriteLine();
        foreach (var category in likelihoods.SelectMany(l => l.Categories))
        {
            writer.Write(category.Label);
            writer.Write(" : ");
            writer.WriteLine(category.Counts);
        }
    }
    #endregion
}
