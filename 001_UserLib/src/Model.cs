/*
 * Builds an estimation model from parsed workspace sections and evaluates its negative
 * log-likelihood. The constructor sorts sections by heading and creates parameters in declaration
 * order. It then binds every symbol used by convenience functions and likelihoods to a parameter
 * or a convenience function. Finally it applies seeds, optimizer settings and optional category
 * counts. CategoryCountsMap ties each category label to the position of its likelihood in
 * Likelihoods, and SetCategoryCounts relies on it to place counts. Parameter vectors passed to the
 * evaluation methods are indexed by Parameter.Index, so they follow the order of Parameters and
 * ParameterSeeds.
 */
using MathNet.Numerics.Distributions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UserLib
{
    public class Model
    {
        /// <summary>
        /// Element i has Index i, which matches the order of every parameter vector and of
        /// ParameterSeeds.
        /// </summary>
        public List<Parameter> Parameters { get; set; }

        public List<Symbol> ConvenienceFunctions { get; set; }

        public List<Likelihood> Likelihoods { get; set; }

        /// <summary>
        /// Maps each category label to the position of its likelihood in Likelihoods; labels are
        /// unique across all likelihoods.
        /// </summary>
        public Dictionary<string, int> CategoryCountsMap { get; set; }

        public double[] ParameterSeeds { get; set; }

        public bool UsePreviousEstimatesAsSeeds { get; set; }

        /// <summary>
        /// These four settings and UsePreviousEstimatesAsSeeds are copied from
        /// OptimizerSettingsCreator, which supplies defaults for omitted keys.
        /// </summary>
        public int FletchMaxIterations { get; set; }

        public double FletchPrecision { get; set; }

        public double FletchStepSize { get; set; }

        public double OptimizerEndingCriterion { get; set; }

        /// <summary>
        /// Spreads values upward from 0.05 in steps of 0.9 divided by the parameter count. For
        /// three parameters the step is 0.3, giving about 0.05, 0.35 and 0.65. If the running value
        /// lands exactly on 0.5, it moves up another half step before the next entry is written.
        /// With no parameters the loop never runs and the array is empty.
        /// </summary>
        public double[] CreateTestParameterVector()
        {
            double delta = (0.95 - .05) / Parameters.Count();
            double initialVal = .05;

            double[] testVector = new double[Parameters.Count()];

            for(int i = 0; i < Parameters.Count(); i++)
            {
                testVector[i] = initialVal;
                initialVal += delta;
                if(initialVal == 0.5)
                {
                    initialVal += (delta / 2);
                }
            }

            return testVector;
        }

        /// <summary>
        /// Each likelihood adds its term into the shared running sum, which is passed by reference.
        /// A null result from any likelihood, or a NaN total, returns double.MaxValue instead of an
        /// invalid number. Otherwise the summed log-likelihood is negated.
        /// </summary>
        public double EvaluateNegLogLikelihood(double[] parameters)
        {
            double logLikelihood = 0;

            foreach (Likelihood likelihood in Likelihoods)
            {
                if (likelihood.EvaluateLogLikelihood(ref logLikelihood, parameters) == null) return double.MaxValue;
            }

            return double.IsNaN(logLikelihood) ? double.MaxValue : -logLikelihood;
        }

        public Model(IWorkspaceParser workspaceParser)
        {
            Likelihoods = new List<Likelihood>();
            CategoryCountsMap = new Dictionary<string, int>();

            WorkspaceSection parametersSection = null;
            WorkspaceSection variablesSection = null;
            List<WorkspaceSection> likelihoodSections = new List<WorkspaceSection>();
            WorkspaceSection optimizerSettingsSection = null;
            WorkspaceSection parameterSeeds = null;
            WorkspaceSection categoryCounts = null;

            // Each single-use heading throws on a second occurrence, reporting that section's
            // starting line, while likelihood sections accumulate in file order.
            foreach (WorkspaceSection ws in workspaceParser.WorkspaceSections)
            {
                switch (ws.Heading)
                {
                    case (WorkspaceTokens.ParametersSection):

                        if (parametersSection != null) throw new WorkspaceFileException(ws.StartingLineNumber, "Duplicate \"parameters\" found.");

                        parametersSection = ws;
                        break;

                    case (WorkspaceTokens.VariablesSection):

                        if (variablesSection != null) throw new WorkspaceFileException(ws.StartingLineNumber, "Duplicate \"variables\" found.");

                        variablesSection = ws;
                        break;                             
                    case (WorkspaceTokens.LikelihoodSection):

                        likelihoodSections.Add(ws);
                        break;

                    case (WorkspaceTokens.OptimizerSection):

                        if (optimizerSettingsSection != null) throw new WorkspaceFileException(ws.StartingLineNumber, "Duplicate \"optimizer\" found.");

                        optimizerSettingsSection = ws;
                        break;

                    case (WorkspaceTokens.ParameterSeedsSection):

                        if (parameterSeeds != null) throw new WorkspaceFileException(ws.StartingLineNumber, "Duplicate \"parameterSeeds\" found.");

                        parameterSeeds = ws;
                        break;

                    case (WorkspaceTokens.CategoryCountsSection):

                        if (categoryCounts != null) throw new WorkspaceFileException(ws.StartingLineNumber, "Duplicate \"categoryCounts\" found.");

                        categoryCounts = ws;
                        break;

                    // Accepted as a valid heading, but the model takes nothing from this section.
                    case (WorkspaceTokens.ProfileLikelihoodsSection):
                        break;

                    default:

                        // A heading that begins with "likelihood", such as "likelihood2", also
                        // counts as a likelihood section; any other heading throws with its line.
                        if (ws.Heading.StartsWith(WorkspaceTokens.LikelihoodSection))
                        {
                            likelihoodSections.Add(ws);
                            break;
                        }

                        throw new WorkspaceFileException(ws.StartingLineNumber, "Unrecognized section header \"" + ws.Heading + ".\"");
                }
            }

            // Only parameters, at least one likelihood and parameter seeds are checked for
            // presence here.
            if (parametersSection == null) throw new WorkspaceFileException("\"parameters\" section missing.");
            if (likelihoodSections.Count() == 0) throw new WorkspaceFileException("No likelihood sections found.");

            if (parameterSeeds == null) throw new WorkspaceFileException("\"parameterSeeds\" section missing.");


            Parameters = new List<Parameter>();

            // The first line of each component is the parameter name; indices follow declaration
            // order starting at 0.
            int nextIndex = 0;
            foreach (SectionComponent sc in parametersSection.SectionComponents)
            {
                string parameterName = sc.ComponentLines[0].Content;
                Parameters.Add(new Parameter(parameterName, nextIndex++));
            }

            // Convenience functions are collected before any symbol is resolved, because
            // DefineAllSymbols searches this list.
            ConvenienceFunctions = new List<Symbol>();
            ConvenienceFunctionsCreator cfc = new ConvenienceFunctionsCreator(variablesSection);

            foreach (Symbol s in cfc.Definitions)
            {
                ConvenienceFunctions.Add(s);
            }

            // Resolves the symbols referenced inside convenience-function definitions.
            DefineAllSymbols(cfc.UsedSymbols);

            foreach (WorkspaceSection wsLS in likelihoodSections)
            {
                Likelihood l = new Likelihood(wsLS, Parameters);

                // A label's value is Likelihoods.Count() taken before this likelihood is added,
                // which is its future index; labels of the second likelihood map to 1. A label
                // already used by any likelihood throws.
                foreach (string catLabel in l.CategoryLabels)
                {
                    if (CategoryCountsMap.ContainsKey(catLabel)) throw new WorkspaceFileException($"Duplicate category label \"{catLabel}\" in likelihood \"{l.Name}\"");

                    CategoryCountsMap.Add(catLabel, Likelihoods.Count());
                }

                Likelihoods.Add(l);

                // Resolves this likelihood's symbols against parameters and convenience functions.
                DefineAllSymbols(l.SymbolsUsed);
            }

            // Seeds may list parameters in any order. Each named parameter takes its seed, an
            // unknown name throws with the seed's line, and a repeated name keeps the last value.
            ParameterSeedsCreator paramSeedsCreator = new ParameterSeedsCreator(parameterSeeds);

            for (int i = 0; i < paramSeedsCreator.ParameterNames.Count(); i++)
            {
                string name = paramSeedsCreator.ParameterNames[i];
                double seed = paramSeedsCreator.Seeds[i];
                int lineNumber = paramSeedsCreator.LineNumbers[i];

                Parameter p = Parameters.Find(x => x.Name == name);

                if (p == null) throw new WorkspaceFileException(lineNumber, "Invalid parameter name \"" + name + "\"");

                p.Seed = seed;
            }

            // Every parameter needs a seed. This check runs after the assignments, so an unknown
            // name is reported before a missing seed.
            foreach (Parameter p in Parameters)
            {
                if (paramSeedsCreator.ParameterNames.IndexOf(p.Name) < 0) throw new WorkspaceFileException("No seed specified for parameter \"" + p.Name + "\"");
            }

            // Filled in Parameters order, so ParameterSeeds[i] is the seed for index i.
            ParameterSeeds = new double[Parameters.Count()];
            for (int i = 0; i < Parameters.Count(); i++)
            {
                ParameterSeeds[i] = Parameters[i].Seed;
            }



            OptimizerSettingsCreator optimizerSettingsCreator = new OptimizerSettingsCreator(optimizerSettingsSection);
            UsePreviousEstimatesAsSeeds = optimizerSettingsCreator.UsePreviousEstimatesAsSeeds;
            FletchMaxIterations = optimizerSettingsCreator.MaxIterations;
            FletchPrecision = optimizerSettingsCreator.Precision;
            FletchStepSize = optimizerSettingsCreator.StepSize;
            OptimizerEndingCriterion = optimizerSettingsCreator.EndingCriterion;

            // Category counts are optional; without that section the likelihoods' counts are not
            // touched here.
            if (categoryCounts != null)
            {
                CategoryCountsCreator categoryCountsCreator = new CategoryCountsCreator(categoryCounts);
                SetCategoryCounts(categoryCountsCreator);
            }           
        }

        /// <summary>
        /// Looks up each label's likelihood through CategoryCountsMap and overwrites the count at
        /// that label's position in the likelihood's CategoryCounts. A repeated label keeps its
        /// last count. An unknown label throws with its line number, and counts already written
        /// earlier in the same call stay written.
        /// </summary>
        public void SetCategoryCounts(CategoryCountsCreator categoryCountsCreator)
        {
            for (int i = 0; i < categoryCountsCreator.CategoryLabels.Count(); i++)
            {
                string cat = categoryCountsCreator.CategoryLabels[i];
                int count = categoryCountsCreator.CategoryCounts[i];
                int lineNumber = categoryCountsCreator.LineNumbers[i];

                int likelihoodIndex;
                if (CategoryCountsMap.TryGetValue(cat, out likelihoodIndex))
                {
                    Likelihood l = Likelihoods[likelihoodIndex];
                    int catIndex = l.CategoryLabels.IndexOf(cat);
                    l.CategoryCounts[catIndex] = count;
                }
                else
                {
                    throw new WorkspaceFileException(lineNumber, "Undefined category \"" + cat + "\"");
                }
            }
        }

        /// <summary>
        /// Binds each symbol's Equation by name, checking parameters before convenience functions,
        /// so a parameter hides a function of the same name. For a function, the symbol takes the
        /// function's Equation object, not the function Symbol itself. An unresolved name throws
        /// with every line where the symbol appears.
        /// </summary>
        private void DefineAllSymbols(List<Symbol> symbols)
        {
            foreach (Symbol symbol in symbols)
            {
                Parameter p = Parameters.FirstOrDefault(x => x.Name == symbol.Name);
                if (p != null)
                {
                    symbol.Equation = p;
                }
                else
                {
                    Symbol s = ConvenienceFunctions.FirstOrDefault(x => x.Name == symbol.Name);
                    if (s == null)
                    {
                        throw new WorkspaceFileException(CreateUndefinedSymbolErrorMessage(symbol));
                    }
                    else
                    {
                        symbol.Equation = s.Equation;
                    }
                }
            }
        }

        private string CreateUndefinedSymbolErrorMessage(Symbol symbol)
        {
            string msg = "Undefined symbol \"" + symbol.Name + "\" at ";

            if(symbol.Lines.Count == 1)
            {
                msg += $"line {symbol.Lines[0]}.";
            }
            else
            {
                msg += "lines ";

                for (int i = 0; i < symbol.Lines.Count() - 1; i++)
                {
                    msg += $"{symbol.Lines[i]}, ";
                }

                msg += $"{symbol.Lines[symbol.Lines.Count - 1]}.";
            }

            return msg;
        }
    }
}
