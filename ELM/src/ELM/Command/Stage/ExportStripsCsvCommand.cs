/*
 * Writes a CSV file with one row for each LED point of the strips in the given stages, then shows
 * any warnings that were collected. execute runs the writing inside
 * ViewConstants.executeNowOrInThread with a WorkProgress object. Each stage gets its own child
 * progress. exportStage walks a stage's strips in DMX start order, and exportStrip recurses
 * through composite strips down to simple strips. Each simple strip writes one record per point.
 * The file written by execute is the command's only effect.
 */
using ELM.Model;
using ELM.View;
using ELM.ViewModel.Stage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper.Configuration;
using CsvHelper;

namespace ELM.Command.Stage
{
	public class ExportStripsCsvCommand : ELM.Command.Command
	{
		private IMainView m_view;
		Model.Stage m_stage;
		string m_csvPath;
		List<StageViewModel> m_stages;

		public ExportStripsCsvCommand(IMainView view, String csvPath, IEnumerable<StageViewModel> stages)
		{
			m_view = view;
			m_csvPath = csvPath;
			
			// The stages are copied into a list so that Count can scale the progress, once per
			// stage and again in the percentage after each stage.
			m_stages = stages.ToList();
		}

		public bool execute()
		{
			try
			{
	

				WorkProgress configProgress = new WorkProgress();

				ViewConstants.executeNowOrInThread(true, (progress) =>
				{
					progress.Title = Localizer.T(awe.jlw(629380), awe.jlw(677233));

					int i = 0;
					// Passing false overwrites any existing file rather than appending to it.
					using (var writer = new StreamWriter(this.m_csvPath, false, Encoding.UTF8))
					using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
					{
						// write header manually to guarantee exact column order
						writeHeaders(csv);

						foreach (StageViewModel stage in m_stages)
						{
							// Returning here ends the lambda, and the using blocks close the file
							// with the rows already written.
							if (progress.IsCancelled) return;
							progress.SubTitle = stage.Name + awe.jlw(677243);

							WorkProgress subProgress = new WorkProgress();
							subProgress.Parent = progress;
							// The child progress gets the overall percent so far and this stage's
							// share of the bar, which is 0.25 when there are four stages.
							subProgress.setParentTransform(progress.Percent, 1.0 / m_stages.Count);

							exportStage(stage, csv, subProgress);

							i++;
							// For example, after 3 of 4 stages the percent is set to 75.
							progress.Percent = (int)((double)i / m_stages.Count * 100);


						}
					}

				}, configProgress);

				// Warnings are shown only if the export was not cancelled.
				if (configProgress.Warnings.Count > 0 && configProgress.IsCancelled == false)
				{
					WarningsWindow warnings = new WarningsWindow(awe.jlw(647076), configProgress.Warnings);
					warnings.ShowDialog();
				}
				return true;
			}
			catch (System.Exception e)
			{
				undo(); // undo all imports so far
				throw;
			}
		}

		/// <summary>
		/// These nine header fields line up with the nine fields that exportStrip writes for each
		/// row.
		/// </summary>
		private void writeHeaders(CsvWriter csv)
		{
			csv.WriteField(awe.jlw(635824));
			csv.WriteField(awe.jlw(635783));
			csv.WriteField(awe.jlw(585968 + 49821));
			csv.WriteField(awe.jlw(592239 + 43561));
			csv.WriteField(awe.jlw(581733 + 53763));
			csv.WriteField(awe.jlw(584382 + 51123));
			csv.WriteField(awe.jlw(568094 + 60114));
			csv.WriteField(awe.jlw(575585 + 52576));
			csv.WriteField(awe.jlw(580935 + 48366));
			csv.NextRecord();
		}


		private void exportStage(StageViewModel stage, CsvWriter csv, WorkProgress progress)
		{
			// The row counter starts at zero for each stage, so numbering restarts at 1 on every
			// stage.
			int nCounter = 0;
			List<StripViewModel> strips = stage.Strips.ToList();
			int i = 0;
			foreach (StripViewModel stripViewModel in strips.OrderBy(a=>a.DMXStartOrder))
			{
				exportStrip(stage, stripViewModel, stripViewModel.Model, csv, ref nCounter);
				i++;
				progress.setPercent((int)((double)i / strips.Count * 100));

			}

			
		}

		/// <summary>
		/// a is the view model of the top-level strip. It is passed on unchanged during recursion,
		/// so inner strips write that strip's Group and Group2 values.
		/// </summary>
		private void exportStrip(StageViewModel stage, StripViewModel a, StripFixture strip, CsvWriter csv, ref int nCounter)
		{
			// Named Strip Composite
			if (strip.IsComposite)
			{
				foreach (StripFixture innerStrip in strip.InnerFixtures)
				{
					exportStrip(stage,a, innerStrip, csv, ref nCounter); // recursive call
				}
			}
			else
			{
				// Simple Strip
				DMXAddress[] dmxAddresses;
				System.Windows.Point[] points;
				// get points and addresses
				strip.getDMXAddressesAndPoints(out dmxAddresses, out points);
				// Each point i is paired with dmxAddresses[i].
				for (int i = 0; i < points.Length; i++)
				{
					csv.WriteField(nCounter + 1);
					csv.WriteField(a.Group2); // Group2
					csv.WriteField(a.Group); // Group
					csv.WriteField(strip.LEDType.ToString()); // Type
					csv.WriteField(strip.DMXUniverseType.ToString()); //DMXType
					// The displayed universe is the stored universe shifted by the first display
					// number for this DMX universe type and the stage's ACN offset.
					csv.WriteField(dmxAddresses[i].Universe + ViewConstants.firstDisplayUniverseNumberOf(strip.DMXUniverseType, stage.ACNUniverseDisplayOffset)); // Universe
					// Converts the zero-based address to one-based, so 0 is written as 1.
					csv.WriteField<int>(dmxAddresses[i].Address + 1); // StartAddress
					// Adding 0.5 before truncating rounds non-negative coordinates to the nearest
					// integer: 12.5 becomes 13 and 12.4 becomes 12.
					csv.WriteField<int>((int)(points[i].X + 0.5)); // PositionX
					csv.WriteField<int>((int)(points[i].Y + 0.5)); // PositionY
					csv.NextRecord();
					nCounter = nCounter + 1;
				}
			}
		}


		/// <summary>
		/// Undo and redo do nothing.
		/// </summary>
		public void undo()
		{
		}

		public void redo()
		{
		}

		/// <summary>
		/// Exports are never merged.
		/// </summary>
		public bool canMerge(ELM.Command.Command other)
		{
			return false;
		}

		public void merge(ELM.Command.Command other)
		{
		}

		public string Name { get { return awe.jlw(629303); }}
	}
}
