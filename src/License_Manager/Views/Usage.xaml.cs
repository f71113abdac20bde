/*
 * Reads a license usage log and shows it as a filtered, optionally grouped data grid. On load or
 * Refresh a BackgroundWorker copies the configured log file to the temp folder, authenticates and
 * decrypts it through the Sentinel RMS SDK into a CSV file, and parses each CSV row into a
 * usageInformation, reporting progress as it goes. When the worker completes, the list is stored
 * in _usageList, the feature and date filters are filled from it, and changeFilter builds the
 * grid. changeFilter runs again whenever the view type, feature or dates change. It applies the
 * feature and date filters, then shows raw rows, commuter rows or per-key totals, depending on
 * usageType. _turnFilterChangesOff stops those rebuilds while the completion handler is still
 * setting the filter controls.
 */
using SentinelRMSCore;
using SentinelRMSCore.RMSException;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace License_Manager.Views
{
	/// <summary>
	/// Interaction logic for Usage.xaml
	/// </summary>
	public partial class Usage : UserControl
	{
		/// <summary>
		/// Dependency property behind usageType. It is registered with no metadata, so no change
		/// callback is attached to it.
		/// </summary>
		static public DependencyProperty usageTypeProperty = DependencyProperty.Register("usageType", typeof(eUsageType), typeof(Usage));
		/// <summary>
		/// The grid is rebuilt only when the value is assigned through this CLR setter. A value
		/// written to usageTypeProperty directly, for example by a binding, does not call
		/// changeFilter.
		/// </summary>
		public eUsageType usageType { get => (eUsageType)GetValue(usageTypeProperty); set { SetValue(usageTypeProperty, value); changeFilter(); } }
		/// <summary>
		/// Loads the usage data off the UI thread. It is started from Loaded and from Refresh, and
		/// it hands its list back through e.Result.
		/// </summary>
		public BackgroundWorker workerGetUsageData = new BackgroundWorker();
		/// <summary>
		/// Parsed rows from the last completed load. It is null until the first load completes, is
		/// replaced on each reload, and is the source that every changeFilter call filters.
		/// </summary>
		List<usageInformation> _usageList;
		/// <summary>
		/// While true, changeFilter returns at once. This keeps the selection-changed handlers from
		/// rebuilding the grid while the completion handler is filling the filter controls.
		/// </summary>
		bool _turnFilterChangesOff = false;


		public Usage()
		{
			// Logs that this screen was opened.
			Utils.LogMessage("Screen: Usage");
			InitializeComponent();

			// ReportProgress throws if this flag is false, and DoWork calls it several times.
			workerGetUsageData.WorkerReportsProgress = true;
			workerGetUsageData.DoWork += workerGetUsageData_DoWork;
			workerGetUsageData.ProgressChanged += workerGetUsageData_ProgressChanged;
			workerGetUsageData.RunWorkerCompleted += workerGetUsageData_RunWorkerCompleted;
			// At this point _usageList is still null, so the changeFilter call in the setter
			// returns without building anything.
			usageType = eUsageType.statisticsTotal;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Starts the first load. Progress and the final list come back through the worker's
			// ProgressChanged and RunWorkerCompleted handlers.
			workerGetUsageData.RunWorkerAsync();
		}

		/// <summary>
		/// Runs on a worker thread, so it touches no controls and talks to the UI only through
		/// ReportProgress. It ends with a list in e.Result. The list is empty when the log is
		/// missing or an SDK step fails, so the completion handler always receives a list.
		/// </summary>
		private void workerGetUsageData_DoWork(object sender, DoWorkEventArgs e)
		{
			// A new SDK object is created and initialized on this thread for each load before any
			// usage call is made on it.
			RMSDKCore LMcore = new RMSDKCore();
			LMcore.VLSerrorHandle(0);
			LMcore.VLSinitialize();

			List<usageInformation> usageList = new List<usageInformation>();
			// Set before the first early return, so each return below still hands an empty list to
			// RunWorkerCompleted.
			e.Result = usageList;

			string usageFile = License_Manager.Properties.Settings.Default.usageLogFile;
			// This is a fixed file name, so each run overwrites the previous copy; File.Copy below
			// passes overwrite = true for that reason.
			string tempFile = Path.Combine(Path.GetTempPath(), "lservrsta");


			// With no log file there is nothing to read, and the screen shows an empty grid with
			// only All in the feature filter.
			if (!File.Exists(usageFile))
				return;
			try
			{
				// Every later SDK call reads this temp copy, not the configured file.
				File.Copy(usageFile, tempFile, true);
			}
			catch (Exception ex)
			{
				// A failed copy is logged only, and the load ends with the empty list.
				Utils.LogMessage("Error copying usage file for processing: " + ex.Message);
				return;
			}


			// Empty array that the SDK call below receives by reference.
			SentinelRMSCore.Structs.VLSerrorLine[] errors = new SentinelRMSCore.Structs.VLSerrorLine[0];
			workerGetUsageData.ReportProgress(10, "Preparing file...");
			// Target of the decryption step and the file parsed below; it sits in the
			// application's log directory.
			string usageCsvFile = Path.Combine(Utils.GetLogDirectory(), "usageInfo.csv");
			try
			{
				// Authentication runs on the temp copy before it is decrypted.
				LMcore.VLSusageAuthenticate(tempFile, ref errors);
			}
			catch (RMSLicenseCoreException ex)
			{
				// Error code 223 is let through, and processing continues to decryption. Any other
				// SDK error is logged and ends the load with an empty list.
				if (ex.getErrorCode() != 223)
				{
					Utils.LogMessage("Error checking usage log file authenticity: " + ex.getErrorMessage());
					return;
				}
			}

			// Progress from 30 to 90 is used by the per-line loop below.
			workerGetUsageData.ReportProgress(30, "Interpreting data...");
			try
			{
				// The path is wrapped in quotes because it is embedded in an option string, so a
				// path containing spaces stays one argument.
				string outFile = "\"" + usageCsvFile + "\"";
				string cmdChoice = $"-c {outFile}";
				string errorFile = Path.Combine(Utils.GetLogDirectory(), "usageInfoSummary.txt");
				// Decryption writes the CSV to usageCsvFile, which is read back below;
				// the summary of errors goes to a separate text file in the log directory.
				LMcore.VLSusageFileDecrypt(tempFile, cmdChoice, errorFile);
			}
			catch (RMSLicenseCoreException ex)
			{
				// Either way the load stops here. The CSV left by an earlier run is not read, so
				// stale data is never shown as the new result.
				if (ex.getErrorCode() == 224)
					Utils.LogMessage("No usage information to decrypt.");
				else
					Utils.LogMessage("Error decrypting usage log file: " + ex.getErrorMessage());
				// Leaves e.Result as the empty list.
				return;
			}


			// Each non-empty line must have at least 13 comma-separated fields. Fewer fields, or a
			// value that fails to parse, throws here and reaches RunWorkerCompleted as e.Error.
			string[] lines = File.ReadAllLines(usageCsvFile);

			int i = 0;
			foreach (string line in lines)
			{
				// Spreads the lines over 30 to 90 percent. With 4 lines and i = 2 this gives 30 +
				// 60 / 4 * 2 = 60. Convert.ToInt16 rounds the double to the nearest whole number.
				double perc = 30 + (60 * 1 / (double)lines.Length * i);
				workerGetUsageData.ReportProgress(Convert.ToInt16(perc), string.Format("Collecting usage log details ({0}/{1})...", i, lines.Length));

				// Blank lines add no row but are still counted in i, so progress keeps moving.
				if (line.Length > 0)
				{
					string[] usageTable = line.Split(',');
					// dateOfTransaction takes the date from field 3, read as month/day/year under
					// en-US, and adds the time of day from field 4, read in the current culture.
					// Enum.Parse needs field 5 to match a usageTransactionType name exactly.
					// Convert.ToInt16 throws when field 11 is above 32767.
					usageInformation usage = new usageInformation()
					{
						featureName = usageTable[0],
						featureVersion = usageTable[1],
						dayOfWeek = usageTable[2],
						dateOfTransaction = DateTime.Parse(usageTable[3], new CultureInfo("en-US", false)).Add(Convert.ToDateTime(usageTable[4]).TimeOfDay),
						timeOfDay = Convert.ToDateTime(usageTable[4]),
						usageTransaction = (usageTransactionType)Enum.Parse(typeof(usageTransactionType), usageTable[5]),
						keysInUse = Convert.ToInt32(usageTable[6]),
						usageTime = Convert.ToInt32(usageTable[7]),
						userName = usageTable[8],
						hostName = usageTable[9],
						lmLibVersion = usageTable[10],
						numberOfLicenses = Convert.ToInt16(usageTable[11]),
						logComments = usageTable[12]
					};
					usageList.Add(usage);
				}
				i++;
			}
			// Reported after the loop, so the bar always finishes at 100 on success.
			workerGetUsageData.ReportProgress(100, "Done.");

			e.Result = usageList;
		}
		/// <summary>
		/// Runs on the UI thread. UserState is always one of the status strings passed to
		/// ReportProgress in DoWork.
		/// </summary>
		private void workerGetUsageData_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			pbStatus.Value = e.ProgressPercentage;
			lblStatus.Text = e.UserState.ToString();
		}
		/// <summary>
		/// Runs on the UI thread after DoWork ends. It fills the filter controls, shows the grid
		/// and triggers one rebuild.
		/// </summary>
		private void workerGetUsageData_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// An exception thrown in DoWork, such as a parse failure, arrives here. The error is
			// shown and the grid comes back with Refresh enabled, so the log can be read again.
			if (e.Error != null)
			{
				// e.Result must not be read in this branch because it throws when Error is set, so
				// the method returns before the try block.
				Utils.LogMessage("Completed with error: " + e.Error?.ToString());
				Utils.DisplayErrorMessage("Error reading usage data: " + e.Error.Message);
				spStatus.Visibility = Visibility.Collapsed;
				spUsageGrid.Visibility = Visibility.Visible;
				btnRefresh.IsEnabled = true;
				return;
			}
			try
			{
				// Setting ItemsSource, SelectedIndex and the dates below raises selection-changed
				// events. This flag turns each of those into a no-op, and finally then rebuilds
				// the grid once.
				_turnFilterChangesOff = true;
				_usageList = (List<usageInformation>)e.Result;
				// Anonymous objects compare by their property values, so Distinct leaves one entry
				// per feature name.
				var features = _usageList.Select(usage => new { featureName = usage.featureName }).Distinct().ToList();
				// Same property name and type as the projected items, so this is the same
				// anonymous type and can go at the front of the list. All means no feature filter.
				features.Insert(0, new { featureName="All"});

				cbFeatureFilter.ItemsSource = features;
				cbFeatureFilter.DisplayMemberPath = "featureName";
				cbFeatureFilter.SelectedValuePath = "featureName";
				// Index 0 is the All entry inserted above.
				cbFeatureFilter.SelectedIndex = 0;

				// Min and Max throw on an empty sequence. With no rows the date pickers are left
				// alone, and the grid stays empty.
				if (_usageList.Count > 0)
				{
					dateFrom.DisplayDateStart = _usageList.Min(r => r.dateOfTransaction);
					dateFrom.DisplayDateEnd = _usageList.Max(r => r.dateOfTransaction);
					// Both pickers start at the full data range, so the first view includes every
					// row.
					dateFrom.SelectedDate = dateFrom.DisplayDateStart;
					dateTill.DisplayDateStart = _usageList.Min(r => r.dateOfTransaction);
					dateTill.DisplayDateEnd = _usageList.Max(r => r.dateOfTransaction);
					dateTill.SelectedDate = dateTill.DisplayDateEnd;
				}

				// Reverses what Refresh did: the status panel is hidden and the grid is shown
				// again.
				spStatus.Visibility = Visibility.Collapsed;
				spUsageGrid.Visibility = Visibility.Visible;
				btnRefresh.IsEnabled = true;
			}
			catch (Exception ex)
			{
				// The error is shown in the status label and logged; finally still clears the flag
				// and rebuilds.
				var msg = "Error displaying usage data: " + ex.Message;
				Utils.LogMessage(msg);
				lblStatus.Text = msg;
			}
			finally
			{
				// Cleared before changeFilter, which would otherwise return at once.
				_turnFilterChangesOff = false;
				changeFilter();
			}
		}
		/// <summary>
		/// Hides the grid and shows progress until the completion handler reverses these three
		/// settings.
		/// </summary>
		private void btnRefresh_Click(object sender, RoutedEventArgs e)
		{
			btnRefresh.IsEnabled = false;
			spStatus.Visibility = Visibility.Visible;
			spUsageGrid.Visibility = Visibility.Collapsed;
			// RunWorkerAsync throws while the worker is busy. The button is disabled above and
			// re-enabled when the worker completes.
			workerGetUsageData.RunWorkerAsync();
		}
		/// <summary>
		/// SelectedValue must hold an eUsageType value. Anything else fails the cast, and the
		/// setter then rebuilds the grid.
		/// </summary>
		private void cbUsageType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			usageType = (eUsageType)((ComboBox)sender).SelectedValue;
		}
		/// <summary>
		/// Called after each grouped or list view is set, with true when the view has group
		/// descriptions. statisticsTotal does not call it, so it keeps the setting left by the
		/// previous view type.
		/// </summary>
		private void SetContentScrolling(bool usingGroups)
		{
			// With Content Grouping, the ScrollViewer must NOT handle the scrolling
			ScrollViewer.SetCanContentScroll(gridUsage, !usingGroups);
		}
		/// <summary>
		/// Rebuilds the grid from scratch on each call. It first filters _usageList by feature and
		/// date range, then builds columns and an ItemsSource for the current usageType.
		/// </summary>
		private void changeFilter()
		{
			if (_turnFilterChangesOff) return;
			// Calls that arrive before the grid exists or before the first load has produced data,
			// such as the assignment in the constructor, do nothing.
			if (gridUsage == null || _usageList == null) return;

			List<usageInformation> filteredListByFeatureFilter;
			// SelectedValue is the featureName of the chosen entry, because of SelectedValuePath.
			// All keeps the whole list.
			if ((string)cbFeatureFilter.SelectedValue != "All")
				filteredListByFeatureFilter = _usageList.Where(f => f.featureName == (string)cbFeatureFilter.SelectedValue).ToList();
			else
				filteredListByFeatureFilter = _usageList;

			// When either date picker has no selection, the lifted comparison with null is false,
			// so every entry is filtered out. The till date includes the whole of its day.
			List<usageInformation> filteredCombinedList = filteredListByFeatureFilter.Where(f =>
				  f.dateOfTransaction >= dateFrom.SelectedDate && f.dateOfTransaction < dateTill.SelectedDate?.Date.AddDays(1)
			).ToList();

			// Each view binds different properties, so the old columns are removed before the new
			// ones are added.
			gridUsage.Columns.Clear();
			switch (usageType)
			{
				// Raw rows after the feature and date filters, with no grouping. The binding paths
				// name properties of usageInformation.
				case eUsageType.all:
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Feature", Binding = new System.Windows.Data.Binding("featureName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Transaction type", Binding = new System.Windows.Data.Binding("usageTransactionDescription"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Date & Time", Binding = new System.Windows.Data.Binding("dateOfTransaction") { StringFormat = "{0:dd MMM yyyy HH:mm}" }, MinWidth = 120 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Host", Binding = new System.Windows.Data.Binding("hostName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "User", Binding = new System.Windows.Data.Binding("userName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Usage minutes", Binding = new System.Windows.Data.Binding("usageTimeMinutes"), MinWidth = 100 });

					if (filteredCombinedList != null)
					{
						// Wrapped in a view so the grid gets the same kind of source as the
						// grouped cases.
						var view = new System.Windows.Data.ListCollectionView(filteredCombinedList);
						gridUsage.ItemsSource = view;
						this.SetContentScrolling(view.GroupDescriptions.Count > 0);
					}
					break;

				// Same columns as the all view, but the view's Filter keeps only commuter check-in
				// and check-out rows.
				case eUsageType.commuter:
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Feature", Binding = new System.Windows.Data.Binding("featureName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Transaction type", Binding = new System.Windows.Data.Binding("usageTransactionDescription"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Date & Time", Binding = new System.Windows.Data.Binding("dateOfTransaction") { StringFormat = "{0:dd MMM yyyy HH:mm}" }, MaxWidth = 120 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Host", Binding = new System.Windows.Data.Binding("hostName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "User", Binding = new System.Windows.Data.Binding("userName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Usage minutes", Binding = new System.Windows.Data.Binding("usageTimeMinutes"), MinWidth = 100 });

					var viewCommuter = new System.Windows.Data.ListCollectionView(filteredCombinedList);
					// The view calls filterCommuterLines once for each row while building its
					// display list.
					viewCommuter.Filter = new Predicate<object>(filterCommuterLines);
					gridUsage.ItemsSource = viewCommuter;
					this.SetContentScrolling(viewCommuter.GroupDescriptions.Count > 0);
					break;

				// One row per feature and version. For example, three rows of one feature and
				// version with 10, 20 and 30 minutes, one issued and one denied, give total 60,
				// issued 1, denied 1 and average 20. Only the feature name is shown, so two
				// versions of one feature appear as two rows with the same Feature text.
				case eUsageType.statisticsTotal:

					// Every group holds at least one row, so Min, Max and Average never see an
					// empty group.
					var stat = filteredCombinedList
						.GroupBy(usage => new { featureName = usage.featureName, featureVersion = usage.featureVersion })
						.Select(g => new
						{
							key = g.Key,
							totalUsageTime = g.Sum(p => p.usageTimeMinutes),
							totalTokensIssued = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued),
							totalTokensDenied = g.Count(p => p.usageTransaction == usageTransactionType.licenseDenied),
							totalCallsToLicensePortal = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued || p.usageTransaction == usageTransactionType.licenseDenied),
							minDuration = g.Min(p => p.usageTimeMinutes),
							avgDuration = g.Average(p => p.usageTimeMinutes),
							maxDuration = g.Max(p => p.usageTimeMinutes)
						});
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Feature", Binding = new System.Windows.Data.Binding("key.featureName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total minutes", Binding = new System.Windows.Data.Binding("totalUsageTime"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total issued", Binding = new System.Windows.Data.Binding("totalTokensIssued"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total denied", Binding = new System.Windows.Data.Binding("totalTokensDenied"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Avg. minutes", Binding = new System.Windows.Data.Binding("avgDuration") { StringFormat = "{0:0.##}" }, MaxWidth = 100 });
					gridUsage.ItemsSource = stat.ToList();
					break;

				// Same totals as statisticsTotal, also split by calendar year. The view shows one
				// group header per year.
				case eUsageType.statisticsYear:
					var statYear = filteredCombinedList
						.GroupBy(usage => new { Year = usage.dateOfTransaction.Year, featureName = usage.featureName, featureVersion = usage.featureVersion })
						.Select(g => new
						{
							key = g.Key,
							totalUsageTime = g.Sum(p => p.usageTimeMinutes),
							totalTokensIssued = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued),
							totalTokensDenied = g.Count(p => p.usageTransaction == usageTransactionType.licenseDenied),
							totalCallsToLicensePortal = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued || p.usageTransaction == usageTransactionType.licenseDenied),
							minDuration = g.Min(p => p.usageTimeMinutes),
							avgDuration = g.Average(p => p.usageTimeMinutes),
							maxDuration = g.Max(p => p.usageTimeMinutes)
						});
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Feature", Binding = new System.Windows.Data.Binding("key.featureName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total minutes", Binding = new System.Windows.Data.Binding("totalUsageTime"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total issued", Binding = new System.Windows.Data.Binding("totalTokensIssued"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total denied", Binding = new System.Windows.Data.Binding("totalTokensDenied"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Avg. minutes", Binding = new System.Windows.Data.Binding("avgDuration") { StringFormat = "{0:0.##}" }, MaxWidth = 100 });

					var viewYear = new System.Windows.Data.ListCollectionView(statYear.ToList());
					viewYear.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("key.Year"));
					gridUsage.ItemsSource = viewYear;
					this.SetContentScrolling(viewYear.GroupDescriptions.Count > 0);
					break;

				// The key adds the month name from ToString("MMMM") in the current culture. The
				// same month in two years stays separate because Year is also in the key.
				case eUsageType.statisticsMonth:
					var statMonth = filteredCombinedList
						.GroupBy(usage => new { Year = usage.dateOfTransaction.Year, Month = usage.dateOfTransaction.ToString("MMMM"), featureName = usage.featureName, featureVersion = usage.featureVersion })

				.Select(g => new
				{
					key = g.Key,
					totalUsageTime = g.Sum(p => p.usageTimeMinutes),
					totalTokensIssued = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued),
					totalTokensDenied = g.Count(p => p.usageTransaction == usageTransactionType.licenseDenied),
					totalCallsToLicensePortal = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued || p.usageTransaction == usageTransactionType.licenseDenied),
					minDuration = g.Min(p => p.usageTimeMinutes),
					avgDuration = g.Average(p => p.usageTimeMinutes),
					maxDuration = g.Max(p => p.usageTimeMinutes)
				});
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Feature", Binding = new System.Windows.Data.Binding("key.featureName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total minutes", Binding = new System.Windows.Data.Binding("totalUsageTime"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total issued", Binding = new System.Windows.Data.Binding("totalTokensIssued"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total denied", Binding = new System.Windows.Data.Binding("totalTokensDenied"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Avg. minutes", Binding = new System.Windows.Data.Binding("avgDuration") { StringFormat = "{0:0.##}" }, MaxWidth = 100 });

					// Groups nest as year, then month. With no sort set, headers appear in the
					// order their first rows appear in the filtered list.
					var viewMonth = new System.Windows.Data.ListCollectionView(statMonth.ToList());
					viewMonth.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("key.Year"));
					viewMonth.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("key.Month"));
					gridUsage.ItemsSource = viewMonth;
					this.SetContentScrolling(viewMonth.GroupDescriptions.Count > 0);
					break;

				// Totals per feature and user across all versions. The grid groups them under one
				// header per feature, and each row shows a user.
				case eUsageType.statisticsFeature:
					var statFeature = filteredCombinedList
						.GroupBy(usage => new { feature = usage.featureName, userName = usage.userName })
						.Select(g => new
						{
							key = g.Key,
							totalUsageTime = g.Sum(p => p.usageTimeMinutes),
							totalTokensIssued = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued),
							totalTokensDenied = g.Count(p => p.usageTransaction == usageTransactionType.licenseDenied),
							totalCallsToLicensePortal = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued || p.usageTransaction == usageTransactionType.licenseDenied),
							avgDuration = g.Average(p => p.usageTimeMinutes)
						});
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "User", Binding = new System.Windows.Data.Binding("key.userName"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total minutes", Binding = new System.Windows.Data.Binding("totalUsageTime"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total issued", Binding = new System.Windows.Data.Binding("totalTokensIssued"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total denied", Binding = new System.Windows.Data.Binding("totalTokensDenied"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Avg. minutes", Binding = new System.Windows.Data.Binding("avgDuration") { StringFormat = "{0:0.##}" }, MaxWidth = 100 });

					var viewFeature = new System.Windows.Data.ListCollectionView(statFeature.ToList());
					viewFeature.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("key.feature"));
					gridUsage.ItemsSource = viewFeature;
					this.SetContentScrolling(viewFeature.GroupDescriptions.Count > 0);
					break;

				// Totals per user, feature and version. The grid groups them under one header per
				// user.
				case eUsageType.statisticsUser:
					var statUser = filteredCombinedList
						.GroupBy(usage => new { userName = usage.userName, featureName = usage.featureName, featureVersion = usage.featureVersion })
						.Select(g => new
						{
							key = g.Key,
							totalUsageTime = g.Sum(p => p.usageTimeMinutes),
							totalTokensIssued = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued),
							totalTokensDenied = g.Count(p => p.usageTransaction == usageTransactionType.licenseDenied),
							totalCallsToLicensePortal = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued || p.usageTransaction == usageTransactionType.licenseDenied),
							avgDuration = g.Average(p => p.usageTimeMinutes)
						});
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Feature", Binding = new System.Windows.Data.Binding("key.featureName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total minutes", Binding = new System.Windows.Data.Binding("totalUsageTime"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total issued", Binding = new System.Windows.Data.Binding("totalTokensIssued"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total denied", Binding = new System.Windows.Data.Binding("totalTokensDenied"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Avg. minutes", Binding = new System.Windows.Data.Binding("avgDuration") { StringFormat = "{0:0.##}" }, MaxWidth = 100 });

					var viewUser = new System.Windows.Data.ListCollectionView(statUser.ToList());
					viewUser.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("key.userName"));
					gridUsage.ItemsSource = viewUser;
					this.SetContentScrolling(viewUser.GroupDescriptions.Count > 0);
					break;

				// Totals per host, feature, version and user. The grid groups them under one
				// header per host.
				case eUsageType.statisticsHost:
					var statHost = filteredCombinedList
						.GroupBy(usage => new { hostName = usage.hostName, featureName = usage.featureName, featureVersion = usage.featureVersion, userName=usage.userName })
						.Select(g => new
						{
							key = g.Key,
							totalUsageTime = g.Sum(p => p.usageTimeMinutes),
							totalTokensIssued = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued),
							totalTokensDenied = g.Count(p => p.usageTransaction == usageTransactionType.licenseDenied),							totalCallsToLicensePortal = g.Count(p => p.usageTransaction == usageTransactionType.licenseIssued || p.usageTransaction == usageTransactionType.licenseDenied),
							avgDuration = g.Average(p => p.usageTimeMinutes)
						});
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Feature", Binding = new System.Windows.Data.Binding("key.featureName"), MinWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "User", Binding = new System.Windows.Data.Binding("key.userName"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total minutes", Binding = new System.Windows.Data.Binding("totalUsageTime"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total issued", Binding = new System.Windows.Data.Binding("totalTokensIssued"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Total denied", Binding = new System.Windows.Data.Binding("totalTokensDenied"), MaxWidth = 100 });
					gridUsage.Columns.Add(new DataGridTextColumn { Header = "Avg. minutes", Binding = new System.Windows.Data.Binding("avgDuration") { StringFormat = "{0:0.##}" }, MaxWidth = 100 });

					var viewHost = new System.Windows.Data.ListCollectionView(statHost.ToList());
					viewHost.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("key.hostName"));
					gridUsage.ItemsSource = viewHost;
					this.SetContentScrolling(viewHost.GroupDescriptions.Count > 0);
					break;

				// Any other usageType leaves the grid with no columns and keeps its previous
				// ItemsSource.
				default:
					break;
			}
		}
		/// <summary>
		/// Filter predicate for the commuter view. Its items come from filteredCombinedList, so
		/// each one is a usageInformation.
		/// </summary>
		private bool filterCommuterLines(object filter)
		{
			usageInformation usage = filter as usageInformation;
			return (usage.usageTransaction == usageTransactionType.commuterCheckIn ||
				usage.usageTransaction == usageTransactionType.commuterCheckOut);
		}
		/// <summary>
		/// Like the two date handlers below, this rebuilds the grid unless a load is still filling
		/// the controls.
		/// </summary>
		private void cbFeatureFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			changeFilter();
		}
		/// <summary>
		/// Fired when the from-date changes, including when the completion handler sets it.
		/// </summary>
		private void dateFrom_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			changeFilter();
		}
		/// <summary>
		/// Fired when the till-date changes, including when the completion handler sets it.
		/// </summary>
		private void dateTill_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			changeFilter();
		}
	}
}
