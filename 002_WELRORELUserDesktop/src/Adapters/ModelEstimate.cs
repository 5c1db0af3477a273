/*
 * Wraps one estimate record as an observable view-model: it either rebuilds the view from a stored
 * DataEstimate through Load, or fills itself in by running an estimation through RunEstimateAsync,
 * and then exports its results as CSV, YAML, HTML or a zip package. A run turns the model snapshot
 * into workspace sections with SnapshotParser and fits it. It then computes covariance, residuals
 * and profile-likelihood bounds as parallel tasks, which fill the bound collections under locks
 * registered with WPF. The immutable data record is the persisted state: each stage replaces it
 * with a `with` copy, the parallel stages under a shared lock, and ToData and the exports read it
 * back. CompositeStringLogger merges every stage's log text and progress into Log and the caller's
 * progress sink, while ASP.NET Core's HtmlRenderer produces the report and snapshot HTML.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Data;
using WELROREL.User.Desktop.Extensions;
using WELROREL.User.Desktop.Model;
using WELROREL.User.Desktop.Model.Data;
using WELROREL.User.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ScottPlot;
using Solver;
using UserLib;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Adapters;

public partial class ModelEstimate : ObservableObject, IDocumentSource, ISearchable
{
	/// <summary>
	/// Starts an empty estimate for a new run: the record has an empty name, zero statistics, no
	/// matrices, no rows and Completed false, and RunEstimateAsync fills it in.
	/// </summary>
	public ModelEstimate()
	{
		data = new DataEstimate(
			string.Empty,
			0,
			0,
			new ReadOnlyDictionary<string, double>(new Dictionary<string, double>()),
			0,
			ReadOnlyCollection.CreateCollection<DataEstimateValue>([]),
			null,
			null,
			ReadOnlyCollection.CreateCollection<DataResidual>([]),
			string.Empty,
			DataModel.EmptyModel,
			ReadOnlyCollection.CreateCollection<DataSourceSnapshot>([]),
			false);
	}

	/// <summary>
	/// Rebuilds the view from a stored record and is reached only through Load; every flag and
	/// collection is derived from what the record holds, so nothing is recomputed here.
	/// </summary>
	private ModelEstimate(DataEstimate estimate)
	{
		data = estimate;
		// A stored record always carries its parameter estimates, so this flag is set
		// unconditionally.
		IsParameterEstimateComplete = true;
		AkaikeInformationCriterion = estimate.AkaikeInformationCriterion;
		OverallLogLikelihood = estimate.OverallLogLikelihood;
		MinimumSufficientStatistic = estimate.MinimumSufficientStatistic;
		Log = estimate.Log;
		// ModelSnapshot must be assigned before the matrices below, because FreeParameterNames
		// reads it to label their rows and columns.
		ModelSnapshot = estimate.ModelSnapshot;
		// Covariance flags are set only when a matrix was saved; a record whose covariance failed
		// or was never asked for leaves them false, and the package export then skips the matrix
		// files.
		if (estimate.CovarianceMatrix is not null)
		{
			IsCovarianceEstimateRequested = true;
			IsCovarianceEstimateComplete = true;
			CovarianceMatrix = new EstimateMatrix(estimate.CovarianceMatrix, FreeParameterNames);
		}
		if (estimate.CorrelationMatrix is not null)
		{
			CorrelationMatrix = new EstimateMatrix(estimate.CorrelationMatrix, FreeParameterNames);
		}
		// Each dictionary entry becomes one row, keyed by likelihood name.
		LogLikelihoods.AddRange(estimate.LogLikelihoods.Select(p => new EstimateLogLikelihood(p.Key, p.Value)));
		Residuals.AddRange(estimate.Residuals.Select(r => new EstimateResidual(r.Category, r.Observed, r.Expected, r.AnscombeResidual)));
		DataSources.AddRange(estimate.DataSources.Select(d => new WorkspaceDataSourceSnapshot(d.IsExternal, d.Path, d.Counts)));
		foreach (var estimatedValue in estimate.Estimates)
		{
			// Values keep the saved order, which RunEstimateAsync writes as parameters first and
			// then convenience functions.
			Estimates.Add(new EstimateValue(estimatedValue.Name, estimatedValue.EstimatedValue) { StandardError = estimatedValue.StandardError });
			// The profile-likelihood flags turn on only if at least one saved bound exists; each
			// bound row reuses the point estimate of its value.
			foreach (var plEstimate in estimatedValue.ProfileLikelihoodEstimates)
			{
				IsProfileLikelihoodEstimateRequested = true;
				IsProfileLikelihoodEstimateComplete = true;
				ProfileLikelihoodEstimates.Add(new EstimateProfileLikelihood(
					estimatedValue.Name,
					plEstimate.Alpha,
					estimatedValue.EstimatedValue,
					plEstimate.LowerBound,
					plEstimate.UpperBound,
					plEstimate.Precision));
			}
		}
		// A record saved before Completed was set, such as after a cancellation, reopens as
		// cancelled and not complete.
		WasCancelled = !estimate.Completed;
		IsEstimationComplete = estimate.Completed;
	}

	public string Type => "Estimate";

	public string Identifier => Name;

	public bool CanClose => true;

	/// <summary>
	/// A new fragment wrapping this instance is created on each read.
	/// </summary>
	public DocumentFragment CurrentFragment => new(this);

	/// <summary>
	/// The immutable record that is saved and reported. It is only replaced with `with` copies,
	/// never mutated in place; the covariance and residual tasks replace it under the run's data
	/// lock.
	/// </summary>
	private DataEstimate data;

	public string Name
	{
		get => data.Name;
		// SetProperty compares against the record's name and, on a change, runs the callback to
		// store a new record and raises PropertyChanged for Name; SafeName is raised too because
		// it derives from Name.
		set => SetProperty(data.Name, value, v =>
		{
			data = data with { Name = v };
			OnPropertyChanged(nameof(SafeName));
		});
	}

	/// <summary>
	/// The name with each character the platform forbids in file names turned into '-', e.g. "a/b"
	/// becomes "a-b"; it names the estimate file inside the zip package.
	/// </summary>
	public string SafeName
	{
		get
		{
			string name = Name;
			foreach (char invalidFileNameChar in Path.GetInvalidFileNameChars())
			{
				name = name.Replace(invalidFileNameChar, '-');
			}

			return name;
		}
	}

	[ObservableProperty]
	public partial bool IsParameterEstimateComplete { get; private set; }

	[ObservableProperty]
	public partial bool IsCovarianceEstimateRequested { get; private set; }

	[ObservableProperty]
	public partial bool IsCovarianceEstimateComplete { get; private set; }

	[ObservableProperty]
	public partial bool IsProfileLikelihoodEstimateRequested { get; private set; }

	[ObservableProperty]
	public partial bool IsProfileLikelihoodEstimateComplete { get; private set; }

	[ObservableProperty]
	public partial bool WasCancelled { get; private set; }

	[ObservableProperty]
	public partial bool IsEstimationComplete { get; private set; }

	[ObservableProperty]
	public partial double AkaikeInformationCriterion { get; private set; }

	[ObservableProperty]
	public partial double OverallLogLikelihood { get; private set; }

	[ObservableProperty]
	public partial ObservableCollection<EstimateLogLikelihood> LogLikelihoods { get; private set; } = [];

	[ObservableProperty]
	public partial int MinimumSufficientStatistic { get; private set; }

	[ObservableProperty]
	public partial ObservableCollection<EstimateValue> Estimates { get; private set; } = [];

	[ObservableProperty]
	public partial ObservableCollection<EstimateProfileLikelihood> ProfileLikelihoodEstimates { get; private set; } = [];

	[ObservableProperty]
	public partial EstimateMatrix? CovarianceMatrix { get; private set; }

	[ObservableProperty]
	public partial EstimateMatrix? CorrelationMatrix { get; private set; }

	[ObservableProperty]
	public partial ObservableCollection<EstimateResidual> Residuals { get; private set; } = [];

	[ObservableProperty]
	public partial string Log { get; private set; } = string.Empty;

	[ObservableProperty]
	public partial DataModel ModelSnapshot { get; private set; } = DataModel.EmptyModel;

	/// <summary>
	/// The parameters that were estimated, in order: fixed ones are handed to UserLib as variables,
	/// so the covariance and correlation matrices have a row for each of these only.
	/// </summary>
	private List<string> FreeParameterNames => [.. ModelSnapshot.Parameters.Where(p => p.Type != ParameterType.Fixed).Select(p => p.Name)];

	[ObservableProperty]
	public partial ObservableCollection<WorkspaceDataSourceSnapshot> DataSources { get; private set; } = [];

	[ObservableProperty]
	public partial string Report { get; private set; } = string.Empty;

	[ObservableProperty]
	public partial string ModelSnapshotHtml { get; private set; } = string.Empty;

	/// <summary>
	/// One shared pipeline with math and internal-link anchors, passed to both rendered components
	/// so the report and the snapshot parse Markdown alike.
	/// </summary>
	private static readonly MarkdownPipeline ReportMarkdownPipeline = new MarkdownPipelineBuilder()
		.UseMathematics()
		.UseAnchorsForInternalLinks()
		.Build();

	/// <summary>
	/// Factory for stored estimates: builds the view through the private constructor, then renders
	/// the model snapshot HTML and the report concurrently; each render sets a different property.
	/// </summary>
	public static async Task<ModelEstimate> Load(DataEstimate estimate)
	{
		var newEstimate = new ModelEstimate(estimate);
		Task[] asyncTasks =
		[
			newEstimate.GenerateModelSnapshotAsync(),
			newEstimate.GenerateReportAsync(),
		];
		await Task.WhenAll(asyncTasks);
		return newEstimate;
	}

	/// <summary>
	/// Presents a model snapshot to UserLib.Model as parsed workspace text. The constructor builds
	/// the sections in a fixed order: parameters, variables, optimizer, parameter seeds, category
	/// counts, then one section per likelihood. Every string given to a section becomes one
	/// component of one line.
	/// </summary>
	private class SnapshotParser : IWorkspaceParser
	{
		public List<WorkspaceSection> WorkspaceSections { get; set; } = [];

		/// <summary>
		/// Flattens the given string lists in order and wraps each string as its own component.
		/// </summary>
		private static WorkspaceSection Section(string name, params IEnumerable<string>[] components) =>
			new()
			{
				Heading = name,
				SectionComponents = [.. components.SelectMany(p => p).Select(Component)]
			};

		private static SectionComponent Component(string content) =>
			new()
			{
				ComponentLines = [new ComponentLine { Content = content }]
			};

		/// <summary>
		/// Only non-fixed parameters are listed as estimable; fixed ones go to the variables
		/// section instead.
		/// </summary>
		private static WorkspaceSection ParametersSection(DataModel model) =>
			Section("parameters",
				model.Parameters
					.Where(p => p.Type != ParameterType.Fixed)
					.Select(p => p.Name));

		/// <summary>
		/// Fixed parameters are written as "name = value" constants, followed by convenience
		/// functions as "name = definition".
		/// </summary>
		private static WorkspaceSection VariablesSection(DataModel model) =>
			Section("variables",
				model.Parameters
					.Where(p => p.Type == ParameterType.Fixed)
					.Select(p => $"{p.Name} = {p.Value}"),
				model.ConvenienceFunctions
					.Select(f => $"{f.Name} = {f.Definition}"));

		/// <summary>
		/// The optimizer name line comes first, then its settings, with booleans written as yes or
		/// no.
		/// </summary>
		private static WorkspaceSection OptimizerSection(WorkspaceOptimizerSettings optimizerSettings) =>
			Section("optimizer",
				((IList<string>)[
					"fletch",
					$"usePreviousEstimatesAsSeeds = {(optimizerSettings.UsePreviousAsSeeds ? "yes" : "no")}",
					$"calculateCovariance = {(optimizerSettings.CalculateCovariance ? "yes" : "no")}",
					$"maxIterations = {optimizerSettings.FletchSettings.MaxIterations}",
					$"precision = {optimizerSettings.FletchSettings.Precision}",
					$"stepSize = {optimizerSettings.FletchSettings.StepSize}"
				]));

		/// <summary>
		/// Seeds are given for the same non-fixed parameters that the parameters section lists.
		/// </summary>
		private static WorkspaceSection ParameterSeedsSection(DataModel model) =>
			Section("parameterSeeds",
				model.Parameters
					.Where(p => p.Type != ParameterType.Fixed)
					.Select(p => $"{p.Name} = {p.Seed}"));

		/// <summary>
		/// Each category yields two components, its label and then its count; e.g. {x: 5} gives "x"
		/// and "5".
		/// </summary>
		private static WorkspaceSection CategoryCountsSection(Dictionary<string, uint> counts) =>
			Section("categoryCounts", counts.SelectMany(p => (IList<string>)[p.Key, p.Value.ToString()]));

		/// <summary>
		/// The heading quotes the likelihood's name. Categories add label and probability pairs.
		/// With abundance, one more triple follows: an empty label, the abundance probability
		/// looked up by likelihood name, and the abundance parameter name; that lookup throws
		/// KeyNotFoundException when the dictionary lacks the name.
		/// </summary>
		private static WorkspaceSection LikelihoodSection(DataLikelihood likelihood, Dictionary<string, string> abundanceProbabilities)
		{
			string name = $"likelihood: \"{likelihood.Name}\"";
			IEnumerable<string>[] composites =
			[
				likelihood.Categories
					.SelectMany(c => (IList<string>)[c.Label, c.Probability]),
				likelihood.HasAbundance
					? (IList<string>)[string.Empty, abundanceProbabilities[likelihood.Name], likelihood.AbundanceParameterName]
					: [],
			];
			return Section(name, composites);
		}

		/// <summary>
		/// Category counts are summed across all data sources before the sections are built; e.g.
		/// sources {x: 3} and {x: 2, y: 1} give x = 5 and y = 1.
		/// </summary>
		public SnapshotParser(DataModel model, Dictionary<string, string> abundanceProbabilities, WorkspaceOptimizerSettings optimizerSettings, IEnumerable<WorkspaceDataSourceSnapshot> dataSources)
		{
			Dictionary<string, uint> counts = [];
			foreach (var source in dataSources)
			{
				foreach (var pair in source.CategoryCounts)
				{
					if (counts.ContainsKey(pair.Key))
					{
						counts[pair.Key] += pair.Value;
					}
					else
					{
						counts[pair.Key] = pair.Value;
					}
				}
			}

			WorkspaceSections.Add(ParametersSection(model));
			WorkspaceSections.Add(VariablesSection(model));
			WorkspaceSections.Add(OptimizerSection(optimizerSettings));
			WorkspaceSections.Add(ParameterSeedsSection(model));

			WorkspaceSections.Add(CategoryCountsSection(counts));
			// Likelihood sections keep the model's likelihood order.
			WorkspaceSections.AddRange(model.Likelihoods.Select(l => LikelihoodSection(l, abundanceProbabilities)));
		}
	}

	/// <summary>
	/// Gives each concurrent stage its own logger and merges them. Log becomes every logger's text
	/// joined in creation order, and progress is reported as the sum of each logger's latest value
	/// together with the logger count.
	/// </summary>
	private class CompositeStringLogger(ModelEstimate parent, IProgress<EstimationProgressReport> progress)
	{
		/// <summary>
		/// Per-stage logger. It locks on the owning CompositeStringLogger, so that an append or a
		/// progress update and the merge that follows happen as one step.
		/// </summary>
		private class StringLogger(CompositeStringLogger parent) : IMessageLogger
		{
			private readonly StringBuilder logBuilder = new();

			public string Log => logBuilder.ToString();

			/// <summary>
			/// Last value passed to ReportProgress; zero until the stage reports.
			/// </summary>
			public double Progress { get; private set; }

			public void LogMessage(string message)
			{
				lock (parent)
				{
					logBuilder.AppendLine(message);
					parent.UpdateLog();
				}
			}

			public void ReportProgress(double progress)
			{
				lock (parent)
				{
					Progress = progress;
					parent.UpdateProgress();
				}
			}
		}

		private ModelEstimate parent = parent;
		private IProgress<EstimationProgressReport> progress = progress;

		private readonly object logLock = new();
		private readonly object progressLock = new();
		/// <summary>
		/// Every logger created so far, in creation order; guarded by logLock because stages create
		/// loggers while others are merging.
		/// </summary>
		private readonly List<StringLogger> loggers = [];

		/// <summary>
		/// False until StartProgress, so reports sent while stages are still being started are
		/// marked indeterminate.
		/// </summary>
		private bool isDeterminate;

		/// <summary>
		/// Creates under logLock so that a merge on another thread never enumerates the list while
		/// it grows.
		/// </summary>
		public IMessageLogger CreateLogger()
		{
			lock (logLock)
			{
				StringLogger logger = new(this);
				loggers.Add(logger);
				return logger;
			}
		}

		/// <summary>
		/// Called once all stages have their loggers; it switches reports to determinate and sends
		/// one at once.
		/// </summary>
		public void StartProgress()
		{
			isDeterminate = true;
			UpdateProgress();
		}

		private void UpdateLog()
		{
			lock (logLock)
			{
				// The whole log is rebuilt from all loggers on every message and assigned to the
				// parent's Log property, so the bound text always shows the complete log.
				parent.Log = string.Join(null, loggers.ToList().Select(l => l.Log));
			}
		}

		/// <summary>
		/// Lock order is the composite itself, then logLock, then progressLock, so the count and
		/// the sum are read while no logger is being added. For example, three loggers at 1, 0.5
		/// and 0 report a total of 1.5 out of 3.
		/// </summary>
		private void UpdateProgress()
		{
			lock (logLock)
			{
				lock (progressLock)
				{
					progress.Report(new EstimationProgressReport(
						isDeterminate,
						loggers.Sum(l => l.Progress),
						loggers.Count));
				}
			}
		}
	}

	/// <summary>
	/// Runs a new estimate on the thread pool and fills this instance as results arrive. The fit
	/// comes first, then per-likelihood log-likelihoods and the Estimates list, then covariance,
	/// residuals and profile likelihoods in parallel, and last the saved record and report. On
	/// success IsEstimationComplete and Completed are set; an overflow, a negative log-likelihood
	/// of double.MaxValue or a cancellation returns earlier and leaves them false.
	/// </summary>
	public Task RunEstimateAsync(
		DataModel snapshot,
		int minimumSufficientStatistic,
		Dictionary<string, string> abundanceProbabilities,
		WorkspaceOptimizerSettings optimizer,
		IEnumerable<WorkspaceDataSourceSnapshot> dataSources,
		IProgress<EstimationProgressReport> progress,
		WaitHandle continueHandle,
		CancellationToken cancellationToken)
	{
		ModelSnapshot = snapshot;
		IsCovarianceEstimateRequested = optimizer.CalculateCovariance;
		// The |= keeps a request that is already set; a request exists when any parameter or
		// convenience function has confidence settings other than the default.
		IsProfileLikelihoodEstimateRequested |= snapshot.Parameters.Any(p => p.Confidence != DataConfidenceIntervals.DefaultValue);
		IsProfileLikelihoodEstimateRequested |= snapshot.ConvenienceFunctions.Any(f => f.Confidence != DataConfidenceIntervals.DefaultValue);
		// Appended to the list, which starts empty on a new estimate.
		DataSources.AddRange(dataSources);
		MinimumSufficientStatistic = minimumSufficientStatistic;
		// One lock per group of collections and one for the data record. Estimates and
		// LogLikelihoods share a lock because the fit step writes both.
		object estimatesLock = new();
		object residualsLock = new();
		object profileLock = new();
		object dataLock = new();
		// Registering each lock with WPF lets bindings read these collections while background
		// tasks add to them, provided those tasks hold the same lock, as the code below does.
		BindingOperations.EnableCollectionSynchronization(Estimates, estimatesLock);
		BindingOperations.EnableCollectionSynchronization(LogLikelihoods, estimatesLock);
		BindingOperations.EnableCollectionSynchronization(Residuals, residualsLock);
		BindingOperations.EnableCollectionSynchronization(ProfileLikelihoodEstimates, profileLock);
		return Task.Run(async () =>
		{
			// The composite logger lives for this run only; each stage asks it for its own logger.
			var logger = new CompositeStringLogger(this, progress);
			try
			{
				// The model snapshot HTML renders alongside the fit and sets its logger's progress
				// to 1 when done; it is awaited with the other stages.
				List<Task> tasks = [GenerateModelSnapshotAsync(logger.CreateLogger())];
				Estimator estimator = new();
				UserLib.Model model = new(new SnapshotParser(snapshot, abundanceProbabilities, optimizer, dataSources));
				IMessageLogger estimateLogger = logger.CreateLogger();
				try
				{
					// The fit blocks this task; afterwards its logger's progress is set to 1.
					estimator.Estimate(estimateLogger, model, cancellationToken);
					estimateLogger.ReportProgress(1);
				}
				catch (OverflowException)
				{
					// An overflow ends the run quietly: the messages go to the log, and the task
					// completes with no results and without the complete flag.
					estimateLogger.LogMessage("Arithmetic overflow during estimation.");
					estimateLogger.LogMessage("Estimation failed.");
					return;
				}

				// A negative log-likelihood of double.MaxValue at the solution ends the run here
				// with no estimates or log-likelihood rows.
				if (model.EvaluateNegLogLikelihood(estimator.Solution) == double.MaxValue)
				{
					return;
				}
				// The sign is flipped because the model evaluates the negative log-likelihood.
				OverallLogLikelihood = -model.EvaluateNegLogLikelihood(estimator.Solution);
				// AIC = 2k − 2·lnL, with k the count of estimated (free) parameters. For example,
				// 3 parameters with lnL = −100 gives 6 + 200 = 206.
				AkaikeInformationCriterion = (2 * model.Parameters.Count) - (2 * OverallLogLikelihood);
				foreach (Likelihood likelihood in model.Likelihoods)
				{
					var logLikelihood = 0d;
					lock (estimatesLock)
					{
						// A likelihood that yields no value is recorded as double.MaxValue.
						LogLikelihoods.Add(new EstimateLogLikelihood(likelihood.Name, likelihood.EvaluateLogLikelihood(ref logLikelihood, estimator.Solution) ?? double.MaxValue));
					}
				}
				// The whole list is built under one lock hold. Its layout is relied on by
				// CalculateCovariance: entries 0 to Solution.Length − 1 are parameters in model
				// order, and the rest are convenience functions in model order.
				lock (estimatesLock)
				{
					for (int i = 0; i < estimator.Solution.Length; i++)
					{
						// Solution[i] is paired with the model's own parameter i by index.
						Estimates.Add(new EstimateValue(
							model.Parameters[i].Name,
							estimator.Solution[i]));
					}
					foreach (Symbol function in model.ConvenienceFunctions)
					{
						Estimates.Add(new EstimateValue(
							function.Name,
							function.Equation.Evaluate(estimator.Solution)));
					}
				}

				// Parameter results are visible from here on, even if later stages fail or are
				// cancelled.
				IsParameterEstimateComplete = true;
				// Checkpoint on the cancellation token and continueHandle between the fit and the
				// follow-up stages; a cancellation here surfaces as the OperationCanceledException
				// caught below.
				cancellationToken.SuspendOrCancelIfNeeded(continueHandle);
				if (optimizer.CalculateCovariance)
				{
					// The logger is created before the task starts, so it is counted in the total
					// that StartProgress first reports.
					IMessageLogger covarianceLogger = logger.CreateLogger();
					tasks.Add(Task.Run(() => CalculateCovariance(
						covarianceLogger,
						model,
						estimator.Solution,
						estimatesLock,
						dataLock,
						continueHandle,
						cancellationToken)));
				}

				// Residuals take no logger, so they add nothing to the progress count.
				tasks.Add(Task.Run(() => CalculateResiduals(model, estimator.Solution, residualsLock, dataLock, continueHandle, cancellationToken)));
				// CalculateProfileLikelihoods is an iterator; AddRange enumerates it now, which
				// starts every bound calculation and creates their loggers before StartProgress.
				tasks.AddRange(CalculateProfileLikelihoods(logger, model, estimator.Solution, optimizer.CustomPrecisionValue, profileLock, continueHandle, cancellationToken));
				logger.StartProgress();
				// All stages, including the snapshot render, must end before the record is
				// assembled; if any stage throws, the exception leaves here and the record is not
				// updated.
				await Task.WhenAll(tasks);
				// Stages may stop early on cancellation without throwing; this marks the run
				// cancelled and returns without writing results to the record.
				if (cancellationToken.IsCancellationRequested)
				{
					WasCancelled = true;
					logger.CreateLogger().LogMessage("Estimation cancelled.");
					return;
				}
				// Profile likelihoods count as complete exactly when they were asked for and the
				// run got this far.
				IsProfileLikelihoodEstimateComplete = IsProfileLikelihoodEstimateRequested;

				// Rebuilds the saved estimate list from the view, attaching to each value every
				// profile-likelihood row with the same name.
				var estimateValues = new List<DataEstimateValue>();
				foreach (var estimatedValue in Estimates)
				{
					var plEstimates = ProfileLikelihoodEstimates
						.Where(e => e.Name == estimatedValue.Name)
						.Select(e => new DataProfileLikelihoodEstimate(e.Alpha, e.LowerBound, e.UpperBound, e.Precision));
					estimateValues.Add(new DataEstimateValue(
						estimatedValue.Name,
						estimatedValue.Estimate,
						estimatedValue.StandardError,
						new ReadOnlyCollection<DataProfileLikelihoodEstimate>([.. plEstimates])));
				}

				// Covariance, correlation and residuals are not set here; the `with` copy keeps
				// what those tasks already wrote into the record.
				data = data with
				{
					AkaikeInformationCriterion = AkaikeInformationCriterion,
					OverallLogLikelihood = OverallLogLikelihood,
					LogLikelihoods = new ReadOnlyDictionary<string, double>(new Dictionary<string, double>(LogLikelihoods.Select(l => new KeyValuePair<string, double>(l.Name, l.LogLikelihood)))),
					MinimumSufficientStatistic = MinimumSufficientStatistic,
					Estimates = new ReadOnlyCollection<DataEstimateValue>(estimateValues),
					Log = Log,
					ModelSnapshot = ModelSnapshot,
					DataSources = new ReadOnlyCollection<DataSourceSnapshot>([.. DataSources.Select(d => new DataSourceSnapshot(d.IsExternal, d.Path, d.CategoryCounts))]),
				};
				// The report renders from the record as it stands, before Completed is set; if
				// rendering throws, Completed stays false.
				await GenerateReportAsync();
				data = data with { Completed = true };
				IsEstimationComplete = true;
			}
			catch (OperationCanceledException)
			{
				WasCancelled = true;
				logger.CreateLogger().LogMessage("Estimation cancelled.");
				// Rethrown after logging, so awaiting the returned task also throws.
				throw;
			}
		});
	}

	/// <summary>
	/// Computes the covariance from the negative log-likelihood at the solution, publishes it and
	/// its correlation to the record and the view, then fills in standard errors. An
	/// ArgumentException from the calculator is taken as a singular matrix: the message is logged,
	/// and the complete flag and the standard errors stay unset.
	/// </summary>
	private void CalculateCovariance(
		IMessageLogger logger,
		UserLib.Model model,
		double[] parameterEstimates,
		object estimatesLock,
		object dataLock,
		WaitHandle continueHandle,
		CancellationToken cancellationToken)
	{
		CovarianceCalculator calculator = new(model.EvaluateNegLogLikelihood, parameterEstimates);
		try
		{
			calculator.Calculate(cancellationToken);
		}
		catch (ArgumentException)
		{
			logger.LogMessage("Singular matrix in LU decomposition, unable to calculate covariance.");
			return;
		}

		// Rows and columns follow model.Parameters, the same order as the solution vector.
		var parameterNames = model.Parameters.Select(p => p.Name).ToList();
		var correlationMatrix = GetCorrelationFromCovariance(calculator.CovarianceMatrix);
		// Checkpoint before anything is published, so a cancelled run shows no covariance from
		// this stage.
		cancellationToken.SuspendOrCancelIfNeeded(continueHandle);
		lock (dataLock)
		{
			data = data with
			{
				CovarianceMatrix = calculator.CovarianceMatrix,
				CorrelationMatrix = correlationMatrix,
			};
		}

		// The view properties are set outside dataLock; only the record needs the lock because the
		// residuals task also replaces it.
		CovarianceMatrix = new EstimateMatrix(calculator.CovarianceMatrix, parameterNames);
		CorrelationMatrix = new EstimateMatrix(correlationMatrix, parameterNames);

		lock (estimatesLock)
		{
			// Index i here matches solution index i through the Estimates layout set during the
			// fit. The standard error is the root of the diagonal variance, e.g. 0.04 gives 0.2.
			for (int i = 0; i < parameterEstimates.Length; i++)
			{
				Estimates[i].StandardError = Math.Sqrt(calculator.CovarianceMatrix[i, i]);
			}

			// The remaining entries are convenience functions in model order, so entry i maps to
			// function i minus the parameter count. A variance that cannot be computed becomes
			// NaN, which the CSV export writes as NA.
			for (int i = parameterEstimates.Length; i < Estimates.Count; i++)
			{
				Estimates[i].StandardError = Math.Sqrt(
					FunctionVariance.Calculate(model.ConvenienceFunctions[i - parameterEstimates.Length], calculator.CovarianceMatrix, model.Parameters, parameterEstimates)
					?? double.NaN);
			}
		}

		IsCovarianceEstimateComplete = true;
	}

	/// <summary>
	/// Divides each covariance by the product of the two standard deviations and sets the diagonal
	/// to 1 directly. For example, variances 4 and 9 with covariance 2 give 2 / (2 × 3) ≈ 0.333. A
	/// zero variance makes the off-diagonal entries of its row and column non-finite.
	/// </summary>
	private static double[,] GetCorrelationFromCovariance(double[,] covariance)
	{
		// Dimensions come from the input's upper bounds, so the result has the same shape.
		var correlation = new double[covariance.GetUpperBound(0) + 1, covariance.GetUpperBound(1) + 1];
		for (int i = 0; i <= covariance.GetUpperBound(0); i++)
		{
			for (int j = 0; j <= covariance.GetUpperBound(1); j++)
			{
				if (i == j)
				{
					correlation[i, j] = 1;
				}
				else
				{
					double sigma = Math.Sqrt(covariance[i, i]) * Math.Sqrt(covariance[j, j]);
					correlation[i, j] = covariance[i, j] / sigma;
				}
			}
		}
		return correlation;
	}

	/// <summary>
	/// Computes one residual row per category on this task, adds the rows to the bound list under
	/// its lock, then copies the whole list into the record under dataLock. Observed counts are
	/// cast to uint.
	/// </summary>
	private void CalculateResiduals(
		UserLib.Model model,
		double[] parameterEstimates,
		object residualsLock,
		object dataLock,
		WaitHandle continueHandle,
		CancellationToken cancellationToken)
	{
		var residualsCalculator = new ResidualsCalculator();
		residualsCalculator.Calculate(model, parameterEstimates, cancellationToken);

		lock (residualsLock)
		{
			for (var i = 0; i < residualsCalculator.Categories.Count; i++)
			{
				Residuals.Add(new EstimateResidual(
					residualsCalculator.Categories[i],
					(uint)residualsCalculator.Observed[i],
					residualsCalculator.Expected[i],
					residualsCalculator.AnscombeResiduals[i]));
			}
		}

		lock (dataLock)
		{
			data = data with
			{
				Residuals = ReadOnlyCollection.CreateCollection<DataResidual>([.. Residuals
					.Select(r => new DataResidual(r.Category, r.Observed, r.Expected, r.AnscombeResidual))]),
			};
		}
	}

	/// <summary>
	/// Starts the lower and upper bound searches for one value at one alpha, each with its own
	/// logger, and returns a task that inserts the result row once both are known. Missing bounds
	/// or precision become NaN. If the bounds task fails, reading Result throws, so the returned
	/// task fails and the run's WhenAll reports it.
	/// </summary>
	private Task CalculateProfileLikelihood(
		CompositeStringLogger logger,
		double alpha,
		double quantile,
		double? customPrecision,
		double[] estimates,
		IEquation element,
		Func<double[], double> likelihoodFunction,
		string name,
		object profileLock,
		WaitHandle continueHandle,
		CancellationToken cancellationToken)
	{
		IMessageLogger boundLowLogger = logger.CreateLogger();
		IMessageLogger boundHighLogger = logger.CreateLogger();
		boundLowLogger.LogMessage($"Estimating {name}, alpha level = {alpha}, lower boundary");
		boundHighLogger.LogMessage($"Estimating {name}, alpha level = {alpha}, upper boundary");
		return ProfileLikelihoodEstimator.CalculateBoundsAsync(boundLowLogger, boundHighLogger, quantile, customPrecision, estimates, element, likelihoodFunction, continueHandle, cancellationToken)
			.ContinueWith(boundsTask =>
			{
				lock (profileLock)
				{
					// The point estimate is the value evaluated at the fitted solution.
					EstimateProfileLikelihood plEstimate = new(name, alpha, element.Evaluate(estimates), boundsTask.Result.Lower ?? double.NaN, boundsTask.Result.Upper ?? double.NaN, boundsTask.Result.Precision ?? double.NaN);
					var isParameter = ModelSnapshot.Parameters.Any(p => p.Name == name);
					// Parameters before functions, then by name, then in order of ascending alpha
					for (var i = 0; i < ProfileLikelihoodEstimates.Count; i++)
					{
						var existing = ProfileLikelihoodEstimates[i];
						var existingIsParameter = ModelSnapshot.Parameters.Any(p => p.Name == existing.Name);
						var cmpName = existing.Name.CompareTo(plEstimate.Name);
						// Example: with rows (p, 0.05) and (f, 0.01), where p is a parameter and f
						// a function, a new (p, 0.01) goes in at 0 because the names match and
						// 0.05 > 0.01; a new (q, 0.05) passes p and goes before f because
						// parameters come first. Names compare with string.CompareTo, which is
						// culture-sensitive.
						if ((isParameter && !existingIsParameter) || ((isParameter == existingIsParameter) && (cmpName > 0 || ((cmpName == 0) && existing.Alpha > plEstimate.Alpha))))
						{
							ProfileLikelihoodEstimates.Insert(i, plEstimate);
							return;
						}
					}
					// No existing row sorts after the new one, so it goes last.
					ProfileLikelihoodEstimates.Add(plEstimate);
				}
			});
	}

	/// <summary>
	/// An iterator, so tasks start only as the caller enumerates. For each non-fixed parameter and
	/// then each convenience function, one task is yielded per ticked level, in the order 0.01,
	/// 0.05, 0.1, each paired with the matching quantile. Nothing is yielded unless
	/// RunEstimateAsync found a request.
	/// </summary>
	private IEnumerable<Task> CalculateProfileLikelihoods(CompositeStringLogger logger, UserLib.Model model, double[] estimates, double? customPrecision, object profileLock, WaitHandle continueHandle, CancellationToken cancellationToken)
	{
		if (IsProfileLikelihoodEstimateRequested)
		{
			logger.CreateLogger().LogMessage("Estimating profile likelihood confidence intervals...");
			// A fixed parameter is not estimated (SnapshotParser passes it as a variable), so it gets none.
			foreach (var parameter in ModelSnapshot.Parameters.Where(p => p.Type != ParameterType.Fixed))
			{
				// First throws if the model lacks the name; SnapshotParser lists every non-fixed
				// parameter, so the names match.
				var modelParameter = model.Parameters.First(p => p.Name == parameter.Name);
				if (parameter.Confidence.CalculateConfidence01)
				{
					yield return CalculateProfileLikelihood(logger, 0.01, ProfileLikelihoodEstimator.Confidence01, customPrecision, estimates, modelParameter, model.EvaluateNegLogLikelihood, parameter.Name, profileLock, continueHandle, cancellationToken);
				}

				if (parameter.Confidence.CalculateConfidence05)
				{
					yield return CalculateProfileLikelihood(logger, 0.05, ProfileLikelihoodEstimator.Confidence05, customPrecision, estimates, modelParameter, model.EvaluateNegLogLikelihood, parameter.Name, profileLock, continueHandle, cancellationToken);
				}

				if (parameter.Confidence.CalculateConfidence10)
				{
					yield return CalculateProfileLikelihood(logger, 0.1, ProfileLikelihoodEstimator.Confidence10, customPrecision, estimates, modelParameter, model.EvaluateNegLogLikelihood, parameter.Name, profileLock, continueHandle, cancellationToken);
				}
			}
			foreach (var function in ModelSnapshot.ConvenienceFunctions)
			{
				// Convenience functions are bounded through their equation rather than through a
				// parameter.
				var modelFunction = model.ConvenienceFunctions.First(f => f.Name == function.Name);
				if (function.Confidence.CalculateConfidence01)
				{
					yield return CalculateProfileLikelihood(logger, 0.01, ProfileLikelihoodEstimator.Confidence01, customPrecision, estimates, modelFunction.Equation, model.EvaluateNegLogLikelihood, function.Name, profileLock, continueHandle, cancellationToken);
				}

				if (function.Confidence.CalculateConfidence05)
				{
					yield return CalculateProfileLikelihood(logger, 0.05, ProfileLikelihoodEstimator.Confidence05, customPrecision, estimates, modelFunction.Equation, model.EvaluateNegLogLikelihood, function.Name, profileLock, continueHandle, cancellationToken);
				}

				if (function.Confidence.CalculateConfidence10)
				{
					yield return CalculateProfileLikelihood(logger, 0.1, ProfileLikelihoodEstimator.Confidence10, customPrecision, estimates, modelFunction.Equation, model.EvaluateNegLogLikelihood, function.Name, profileLock, continueHandle, cancellationToken);
				}
			}
		}
	}

	private async Task GenerateReportAsync()
	{
		// Each render uses its own HtmlRenderer with only logging registered, disposed with its
		// services once rendered. The component renders on that renderer's dispatcher.
		var services = new ServiceCollection();
		services.AddLogging();
		await using var serviceProvider = services.BuildServiceProvider();

		var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
		await using var renderer = new HtmlRenderer(serviceProvider, loggerFactory);
		Report = await renderer.Dispatcher.InvokeAsync(async () =>
		{
			// The plots are built from the current Residuals rows, so the residuals must be filled
			// before this runs.
			Plot plotObserved = new();
			Plot plotResiduals = new();
			plotObserved.AddObservedExpected(Residuals);
			plotResiduals.AddResidualsPlot(Residuals);
			var parameters = new Dictionary<string, object?>
			{
				{ "Estimate", data },
				{ "ObservedExpectedPlotSvg", plotObserved.GetSvgHtml(600, 400) },
				{ "ResidualsPlotSvg", plotResiduals.GetSvgHtml(600, 400) },
				{ "MarkdownPipeline", ReportMarkdownPipeline },
			};
			// The component receives the record itself, so the report shows the record as last
			// replaced.
			var component = await renderer.RenderComponentAsync<EstimateReport>(
				ParameterView.FromDictionary(parameters));
			return component.ToHtmlString();
		});
	}

	/// <summary>
	/// Renders the model snapshot the same way as the report. The optional logger lets a run count
	/// this render in its progress; Load passes none.
	/// </summary>
	private async Task GenerateModelSnapshotAsync(IMessageLogger? logger = null)
	{
		var services = new ServiceCollection();
		services.AddLogging();
		await using var serviceProvider = services.BuildServiceProvider();

		var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
		await using var renderer = new HtmlRenderer(serviceProvider, loggerFactory);
		ModelSnapshotHtml = await renderer.Dispatcher.InvokeAsync(async () =>
		{
			var parameters = new Dictionary<string, object?>
			{
				{ "Model", ModelSnapshot },
				{ "MarkdownPipeline", ReportMarkdownPipeline },
			};
			var component = await renderer.RenderComponentAsync<ModelSnapshotReport>(
				ParameterView.FromDictionary(parameters));
			return component.ToHtmlString();
		});
		logger?.ReportProgress(1);
	}

	/// <summary>
	/// Each export command creates or overwrites the file and hands its stream to the private
	/// overload of the same name, which the zip package also uses.
	/// </summary>
	[RelayCommand]
	public void ExportEstimatedValues(string filename)
	{
		using var stream = File.Create(filename);
		ExportEstimatedValues(stream);
	}

	/// <summary>
	/// Disposing the writer closes the stream it wraps. Values are formatted with the invariant
	/// culture; only the standard error goes through NaNToNA, so a missing one is written as NA.
	/// </summary>
	private void ExportEstimatedValues(Stream stream)
	{
		using StreamWriter writer = new(stream);
		writer.WriteLine("Name,Estimate,StandardError");
		foreach (var estimate in Estimates)
		{
			writer.WriteLine(FormattableString.Invariant($"{estimate.Name},{estimate.Estimate},{NaNToNA(estimate.StandardError)}"));
		}
	}

	[RelayCommand]
	public void ExportProfileLikelihoods(string filename)
	{
		using var stream = File.Create(filename);
		ExportProfileLikelihoods(stream);
	}

	/// <summary>
	/// Rows follow the sorted list order: parameters before functions, then name, then alpha.
	/// Precision is kept in the view but not written.
	/// </summary>
	private void ExportProfileLikelihoods(Stream stream)
	{
		using StreamWriter writer = new(stream);
		writer.WriteLine("Name,Alpha,Estimate,LowerBound,UpperBound");
		foreach (var estimate in ProfileLikelihoodEstimates)
		{
			writer.WriteLine(FormattableString.Invariant($"{estimate.Name},{estimate.Alpha},{NaNToNA(estimate.Estimate)},{NaNToNA(estimate.LowerBound)},{NaNToNA(estimate.UpperBound)}"));
		}
	}

	[RelayCommand]
	public void ExportCovariance(string filename)
	{
		using var stream = File.Create(filename);
		ExportCovariance(stream);
	}

	/// <summary>
	/// Reads the matrix from the record and labels it with FreeParameterNames, so a covariance must
	/// exist; ExportEstimatePackage checks that through IsCovarianceEstimateComplete. For
	/// parameters a and b, the output is a header "Covariance,a,b" and then rows "a,v00,v01" and
	/// "b,v10,v11".
	/// </summary>
	private void ExportCovariance(Stream stream)
	{
		using StreamWriter writer = new(stream);
		var paramNames = FreeParameterNames;
		writer.WriteLine("Covariance," + string.Join(',', paramNames));
		for (var i = 0; i < paramNames.Count; i++)
		{
			var row = Enumerable.Range(0, paramNames.Count).Select(x => data.CovarianceMatrix![i, x].ToString(CultureInfo.InvariantCulture));
			writer.WriteLine($"{paramNames[i]},{string.Join(',', row)}");
		}
	}

	[RelayCommand]
	public void ExportCorrelation(string filename)
	{
		using var stream = File.Create(filename);
		ExportCorrelation(stream);
	}

	/// <summary>
	/// Same layout as the covariance file, read from the record's correlation matrix.
	/// </summary>
	private void ExportCorrelation(Stream stream)
	{
		using StreamWriter writer = new(stream);
		var paramNames = FreeParameterNames;
		writer.WriteLine("Correlation," + string.Join(',', paramNames));
		for (var i = 0; i < paramNames.Count; i++)
		{
			var row = Enumerable.Range(0, paramNames.Count).Select(x => data.CorrelationMatrix![i, x].ToString(CultureInfo.InvariantCulture));
			writer.WriteLine($"{paramNames[i]},{string.Join(',', row)}");
		}
	}

	[RelayCommand]
	public void ExportResiduals(string filename)
	{
		using var stream = File.Create(filename);
		ExportResiduals(stream);
	}

	/// <summary>
	/// Category and count are written as they are; only the two floating-point columns go through
	/// NaNToNA.
	/// </summary>
	private void ExportResiduals(Stream stream)
	{
		using StreamWriter writer = new(stream);
		writer.WriteLine("Category,Observed,Expected,AnscombeResidual");
		foreach (var residual in Residuals)
		{
			writer.WriteLine($"{residual.Category},{residual.Observed},{NaNToNA(residual.Expected)},{NaNToNA(residual.AnscombeResidual)}");
		}
	}

	[RelayCommand]
	public void ExportEstimationLog(string filename)
	{
		using var stream = File.Create(filename);
		ExportEstimationLog(stream);
	}

	/// <summary>
	/// The log is written whole, with one more line end after it.
	/// </summary>
	private void ExportEstimationLog(Stream stream)
	{
		using StreamWriter writer = new(stream);
		writer.WriteLine(Log);
	}

	[RelayCommand]
	public void ExportModelSnapshot(string filename)
	{
		using var stream = File.Create(filename);
		ExportModelSnapshot(stream);
	}

	/// <summary>
	/// The snapshot is saved as a YAML stream holding one document, built by the model's ToYaml.
	/// </summary>
	private void ExportModelSnapshot(Stream stream)
	{
		using StreamWriter writer = new(stream);
		new YamlStream(new YamlDocument(ModelSnapshot.ToYaml())).Save(writer, false);
	}

	[RelayCommand]
	public void ExportEstimateReport(string filename)
	{
		using var stream = File.Create(filename);
		ExportEstimateReport(stream);
	}

	private void ExportEstimateReport(Stream stream)
	{
		using StreamWriter writer = new(stream);
		writer.WriteLine(Report);
	}

	[RelayCommand]
	public void ExportEstimateFile(string filename)
	{
		using var stream = File.Create(filename);
		ExportEstimateFile(stream);
	}

	/// <summary>
	/// Saves the full current record from ToData as YAML, the same record that Load rebuilds a view
	/// from.
	/// </summary>
	private void ExportEstimateFile(Stream stream)
	{
		using StreamWriter writer = new(stream);
		new YamlStream(new YamlDocument(ToData().ToYaml())).Save(writer, false);
	}

	/// <summary>
	/// NaN is written as "NA" so that missing values in the CSV files are marked as missing. Numbers
	/// take a decimal point whatever the culture, since a decimal comma would split the column.
	/// </summary>
	private static string NaNToNA(double value) => double.IsNaN(value) ? "NA" : value.ToString(CultureInfo.InvariantCulture);

	[RelayCommand]
	public void ExportEstimatePackage(string filename)
	{
		using var stream = File.Create(filename);
		ExportEstimatePackage(stream);
	}

	/// <summary>
	/// Disposing the archive at the end of this method finishes the zip; the mandatory entries are
	/// written first, then the optional ones, then the estimate file.
	/// </summary>
	private void ExportEstimatePackage(Stream stream)
	{
		using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
		WriteEntry(archive, "estimates.csv", ExportEstimatedValues);
		WriteEntry(archive, "residuals.csv", ExportResiduals);
		WriteEntry(archive, "estimation-log.txt", ExportEstimationLog);
		WriteEntry(archive, "model-snapshot.cbruser-model", ExportModelSnapshot);
		WriteEntry(archive, "estimation-report.html", ExportEstimateReport);
		// Optional files are added only when their results exist. A covariance that was requested
		// but failed or was cancelled has none. The estimate file is named from SafeName.
		if (ProfileLikelihoodEstimates.Count > 0)
		{
			WriteEntry(archive, "profile-likelihood-estimates.csv", ExportProfileLikelihoods);
		}
		if (IsCovarianceEstimateComplete)
		{
			WriteEntry(archive, "covariance.csv", ExportCovariance);
			WriteEntry(archive, "correlation.csv", ExportCorrelation);
		}
		WriteEntry(archive, $"{SafeName}.cbruser-estimate", ExportEstimateFile);
	}

	/// <summary>
	/// Each entry's stream is opened, filled and disposed before the next entry is created, since a
	/// create-mode ZipArchive allows only one open entry stream at a time.
	/// </summary>
	private static void WriteEntry(ZipArchive archive, string name, Action<Stream> writeEntry)
	{
		using var entryStream = archive.CreateEntry(name).Open();
		writeEntry(entryStream);
	}

	/// <summary>
	/// Matches a parenthesised run of digits at the very end of the name and captures the digits.
	/// </summary>
	[GeneratedRegex("\\(([0-9]+)\\)$", RegexOptions.Compiled)]
	private static partial Regex TrailingUniqifierRegex();

	/// <summary>
	/// Makes the name distinct by counting up: "Fit (2)" becomes "Fit (3)", and "Fit" becomes "Fit
	/// (2)". In the replacement, $` is the text before the match, so everything but the trailing
	/// number is kept; "Fit(4)" becomes "Fit(5)" with no added space.
	/// </summary>
	public void RenameUnique()
	{
		var match = TrailingUniqifierRegex().Match(Name);
		if (match.Success)
		{
			Name = match.Result($"$`({int.Parse(match.Groups[1].Value) + 1})");
		}
		else
		{
			Name += " (2)";
		}
	}

	public void OnClose()
	{
	}

	/// <summary>
	/// Case-sensitive ordinal search in the name only; an empty search matches every estimate.
	/// </summary>
	public bool Match(string search) => Name.Contains(search);

	/// <summary>
	/// Returns the current record; later changes replace the field with a new record, so the
	/// returned one is not altered.
	/// </summary>
	public DataEstimate ToData()
	{
		return data;
	}
}
