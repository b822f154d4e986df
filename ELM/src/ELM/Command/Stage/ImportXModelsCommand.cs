using ELM.Model;
using ELM.View;
using ELM.ViewModel.Stage;
using MahApps.Metro.Controls;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Xml;

namespace ELM.Command.Stage
{

	/// <summary>
	/// Imports one or more pixel-model files as a new stage of line strip fixtures, patched from
	/// sACN universe 1 address 1, with each multi-strip model grouped into a composite.
	/// </summary>
	public class ImportXModelsCommand : FixtureCommand
	{

		private IMainView m_view;

		private List<StripFixture> m_fixtures;

		private Model.Stage m_stage;

		private List<string> m_xModelPaths;

		public ImportXModelsCommand (IMainView view, IEnumerable<string> xModelPaths)
		{
			m_view = view;
			m_xModelPaths = xModelPaths.ToList();
		}

		// Interface
		public IEnumerable<StripFixture> OriginalFixtures
		{
			get
			{
				// Nothing existed before the import, so there are no original fixtures to restore.
				return new StripFixture[0];
			}
		}

		// Interface
		public IEnumerable<StripFixture> ModifiedFixtures
		{
			get
			{
				return m_fixtures;
			}
		}

		public Model.Stage Stage
		{
			get
			{
				return m_stage;
			}
		}

		// Interface
		public bool execute ()
		{
			try
			{
				return
				ViewConstants
				.executeNowOrInThread(
				true,
				(progress) =>
				{
					// Reading files fills the first half of the progress bar and building strips
					// fills the second half.
					progress.Title = Localizer.T("PROGRESS_DURING_IMPORT_FILE", "stage_filename");
					List<XModel> models = new();
					foreach (string path in m_xModelPaths)
					{
						if (progress.IsCancelled)
						{
							// Cancelling leaves m_fixtures null, so the Count check after the
							// lambda throws and the catch undoes whatever was done.
							return;
						}
						progress.SubTitle = Path.GetFileNameWithoutExtension(path) + "...";
						models.Add(loadXModel(path));
						// Example: with 4 files, after the second one the bar shows 2/4 * 100 *
						// 0.5 = 25.
						progress.Percent = (int)(((double)models.Count / m_xModelPaths.Count) * 100 * 0.5);
					}
					// Max throws on an empty path list, so at least one path is required.
					int width = models.Max(a => a.Width);
					int height = models.Max(a => a.Height);
					progress.SubTitle = "PROGRESS_GENERATE_CAD";
					//	Maintains the same order as in the models list
					List<StripFixture> fixtures = new();
					int prog = 0;
					foreach (XModel model in models)
					{
						if (progress.IsCancelled)
						{
							return;
						}
						model.Strips = createStripsForModel(model);
						fixtures.AddRange(model.Strips);
						prog++;
						progress.Percent = 50 + (int)(((double)prog / m_xModelPaths.Count) * 100 * 0.5);
					}
					// Both sides are clamped to 2..50000 whatever the model files declare.
					Model.Stage stage = new(
						(int)Constants.restrainValue(width, 2, 50000),
						(int)Constants.restrainValue(height, 2, 50000)
						);
					// A single file names the stage after that file; several files share a generic
					// name, made unique among the existing stages.
					stage.Name =
						ViewConstants.findUniqueItemNameIfDuplicated(
							m_xModelPaths.Count == 1 ? models.First().Name : "MODEL_STAGE_NAME",
							m_view.StagesViewModel.Stages.Select(a => a.Name),
							out _
							);
					// Fixtures must be on the stage before EditFixturesCommand repatches them.
					stage.addFixtures(fixtures, false);
					EditFixturesCommand edit =
						new(
							stage,
							new(m_view)
							{
								RePatch = true,
								DMXUniverseType = StripFixture.EDMXUniverseType.sACN,
								DMXStartAddress = 1,
								DMXStartUniverse = 1
							},
							fixtures,
							false
							);
					edit.execute();
					progress.SubTitle = "PROGRESS_NAME_GROUPS";
					foreach (XModel model in models)
					{
						if (model.Strips.Count > 1)
						{
							//	Group all the strips of the model
							GroupFixturesCommand group =
								new(
									stage,
									model.Strips
									);
							// The group command overwrites the first strip's Group, so it is saved
							// first and put back afterwards.
							group.execute();
							//	Name the composite while preserving the group name of the first strip
							string previousGroup = model.Strips.First().Group;
							group.Composite.Group = "MODEL_COMPOSITE_GROUP";
							//	Keep the previous group
							model.Strips.First().Group = previousGroup;
						}
					}
					if (progress.IsCancelled)
					{
						return;
					}
					//	Backup all fixtures hierarchy for quick undo/redo
					m_fixtures = fixtures;
					//	Add to the console the new stage
					m_view.Console.addStage(stage);
					m_stage = stage;
				})
				&& m_fixtures.Count > 0;
			}
			catch (Exception)
			{
				undo();
				throw;
			}
		}

		/// <summary>
		/// Parses one model file into LED positions and splits them into strips by spacing.
		/// </summary>
		private XModel loadXModel (string path)
		{
			XmlDocument document = new();
			document.Load(path);
			//	<Realisation
			//		Width="x" Height="x"
			//		Ligne="x">
			//	</Realisation>
			XmlNode ne = document.getMandatoryChild("Realisation");
			string name = Path.GetFileNameWithoutExtension(path);
			int width = ne.getMandatoryAttributeAsInt("Width");
			int height = ne.getMandatoryAttributeAsInt("Height");
			string ligne = ne.getMandatoryAttributeAsString("Ligne");
			Dictionary<int, Point> xlEDPositions = new();
			// Rows are split on '|', cells on ';' and LED numbers within a cell on ','.
			string[] rows = ligne.Split('|');
			foreach (string row in rows)
			{
				string[] xlEDs = row.Split(';');
				// Only y is tracked; x comes from the comma index within each cell.
				int y = 0;
				//	No x in the ligne structure
				foreach (string xlED in xlEDs)
				{
					//	Ed = 1 device
					string[] eds = xlED.Split(',');
					//	No need to go further than the XML
					//	specified width
					for (int x = 0, ed = 0; x < width & ed < eds.Length; x++, ed++)
					{
						string s = eds[ed];
						// Blank or non-numeric entries are skipped, and when an LED number appears
						// twice only its first position is kept.
						if (s.Trim() != string.Empty
							&& int.TryParse(s, out int edNum)
							&& !xlEDPositions.ContainsKey(edNum))
						{
							//	The columns are mirrored horizontally
							xlEDPositions.Add(edNum, new Point(width - x - 1, y));
						}
					}
					y++;
				}
			}
			//	When rebuilding, important to draw the strips by increasing EDs
			//	so by nature the first matrix row is drawn first, then the next...
			List<KeyValuePair<int, Point>> strips = xlEDPositions.OrderBy(a => a.Key).ToList();
			//	Rebuild all original strips
			//	- store each rebuilt strip number of leds		to create fixture configs
			//	- store each strip led positions into a list		to recreate fixture geometry
			List<List<KeyValuePair<int, Point>>> stripsLeds = new();
			double lastDistance = -1;
			// First throws when no LED number was parsed, so a file with an empty grid fails the
			// whole import.
			KeyValuePair<int, Point> lastStrip = strips.First();
			List<KeyValuePair<int, Point>> lastStrip_Leds = new();
			foreach (KeyValuePair<int, Point> strip in strips)
			{
				double distance = Constants.distanceBetweenTwoPoints(strip.Value.X, strip.Value.Y, lastStrip.Value.X, lastStrip.Value.Y);
				//	As soon as distance went above normal, create new strip
				if (lastDistance != -1 && Math.Abs(distance - lastDistance) > 2.5)
				{
					//	Looks like we finished a strip, starting a new one with this led
					distance = -1;
					stripsLeds.Add(lastStrip_Leds);
					lastStrip_Leds = new List<KeyValuePair<int, Point>>();
				}
				lastStrip_Leds.Add(strip);
				//	Avoid computing when there is a single led in the strip
				if (lastStrip.Key != strip.Key)
				{
					lastDistance = distance;
				}
				lastStrip = strip;
			}
			//	Do not forget the last strip_leds,
			//	there will never be a situation where
			//	the following led will restart a new strip list
			//	since the loop has stopped
			if (lastStrip_Leds.Any())
			{
				stripsLeds.Add(lastStrip_Leds);
			}
			return
				new()
				{
					Name = name,
					Width = width,
					Height = height,
					StripsLeds = stripsLeds
				};
		}

		/// <summary>
		/// Builds one line fixture per rebuilt strip, naming its group after its first and last LED
		/// numbers, for example "Node 1-50".
		/// </summary>
		private List<StripFixture> createStripsForModel (XModel model)
		{
			return
			model.StripsLeds
			.Select(
				(a) =>
				new StripFixture(
					new()
					{
						nbLeds = a.Count
					},
					StripFixture.EDMXUniverseType.sACN,
					removeUnneededControlPoints(
						a
						.Select(d => d.Value)
						.ToList()
						),
					StripGeometry.EStripType.line,
					false
					)
				{
					Group = string.Format(
						CultureInfo.InvariantCulture,
						"Node {0}-{1}",
						a.First().Key,
						a.Last().Key
						),
					Group2 = model.Name
				}
			)
			//	Do not store in model.Strips, force doing it here and returning
			.ToList()
			;
		}

		/// <summary>
		/// Drops any middle point that lies within 0.5 of the straight line between the last kept
		/// point and the next point, keeping collinear runs down to their end points.
		/// </summary>
		private List<Point> removeUnneededControlPoints (List<Point> points)
		{
			List<Point> newPoints = new(points.Count);
			newPoints.Add(points.First());
			for (int i = 1; i < points.Count - 1; ++i)
			{
				Point beforeP = newPoints.Last();
				Point centerP = points[i];
				Point afterP = points[i + 1];
				//	Quicker to compute the angle from everything
				//	at once instead of computing the angle and
				//	distance from the before and middle points
				double angle = Constants.angleBetweenTwoPoints(beforeP.X, beforeP.Y, afterP.X, afterP.Y) / 360 * 2 * Math.PI;
				double distance = Constants.distanceBetweenTwoPoints(beforeP.X, beforeP.Y, centerP.X, centerP.Y);
				//	Convert angle + distance to x,y offset
				double x = distance * Math.Cos(angle) + beforeP.X;
				double y = distance * Math.Sin(angle) + beforeP.Y;
				//	Compute the resulting difference distance between
				//	the offset point and the middle point
				double z = Math.Abs(Constants.distanceBetweenTwoPoints(x, y, centerP.X, centerP.Y));
				if (z > 0.5)
				{
					//	The middle control point is useful to keep in the new list
					newPoints.Add(centerP);
				}
			}
			//	Do not forget the last point
			//	(unless there is only one)
			if (points.Count > 1)
			{
				newPoints.Add(points.Last());
			}
			return newPoints;
		}

		/// <summary>
		/// Greedily removes the control point whose removal keeps the curve closest to the
		/// original, stopping once the best error reaches 0.5.
		/// </summary>
		private void tryCurveStrip (StripGeometry a)
		{
			// Two or fewer points cannot be simplified.
			if (a.ControlPoints.Count <= 2)
			{
				return;
			}
			double distancePerLed = a.computeLength() / (a.NbLeds - 1);
			//	Removes control points as long as the curve error stays below 0.5
			List<Point> toTry = a.ControlPoints.ToList();
			double error = 0;
			while (toTry.Count > 1)
			{
				double bestError = double.MaxValue;
				int indexOfBestError = -1;
				for (int i = 1; i < toTry.Count - 1; i++)
				{
					List<Point> tryPoints = toTry.ToList();
					tryPoints.RemoveAt(i);
					//	Test curve error
					StripGeometry t = new(a.NbLeds, tryPoints, StripGeometry.EStripType.curve, false);
					error = computeCurveMaxError(t, a, 0.5);
					if (error < bestError)
					{
						indexOfBestError = i;
						bestError = error;
					}
				}
				//	No more excellent result
				if (bestError >= 0.5)
				{
					break;
				}
				//	Remove the last trial configuration
				//	which is excellent and continue!
				toTry.RemoveAt(indexOfBestError);
			}
			if (toTry.Count < a.ControlPoints.Count)
			{
				a.ControlPoints = toTry;
				a.StripType = StripGeometry.EStripType.curve;
			}
		}

		/// <summary>
		/// Samples both paths at each LED's fraction of length and returns the largest gap,
		/// stopping early once it exceeds the increment.
		/// </summary>
		private static double computeCurveMaxError (StripGeometry a, StripGeometry b, double increment)
		{
			int i = 0;
			double error = 0;
			// NbLeds must be above 1, otherwise the step is infinite or negative.
			double jump = 1d / (a.NbLeds - 1/*last*/);
			for (double f = 0; f <= 1; f += jump)
			{
				a.PathGeometry.GetPointAtFractionLength(f, out Point p, out _);
				b.PathGeometry.GetPointAtFractionLength(f, out Point q, out _);
				double dist = (p - q).Length;
				if (dist > error)
				{
					error = dist;
				}
				if (error > increment)
				{
					break;
				}
				++i;
			}
			return error;
		}

		// Interface
		public void undo ()
		{
			// m_stage is null until an import completes, so undo after a failed or cancelled run
			// does nothing.
			if (m_stage != null)
			{
				m_view.Console.deleteStage(m_stage);
			}
		}

		// Interface
		public void redo ()
		{
			if (m_stage != null)
			{
				m_view.Console.addStage(m_stage);
			}
		}

		//	Interface
		public string Name
		{
			get
			{
				return "COMMAND_IMPORT_XMODELS";
			}
		}

		// Interface
		public bool canMerge (Command other)
		{
			return false;
		}

		// Interface
		public void merge (Command other)
		{
		}

		private class XModel
		{

			public string Name
			{
				get;
				set;
			}

			public int Width
			{
				get;
				set;
			}

			public int Height
			{
				get;
				set;
			}

			public List<List<KeyValuePair<int, Point>>> StripsLeds
			{
				get;
				set;
			}

			public List<StripFixture> Strips
			{
				get;
				set;
			}
		}
	}
}
