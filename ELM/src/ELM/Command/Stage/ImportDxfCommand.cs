/*
 * Imports a DXF drawing as one or more stages of LED strip fixtures, as an undoable command.
 * execute loads the file with netDxf, lets the user pick layers and projections (front, top, side)
 * in ImportDXFWindow, and builds a list of StageToGenerate entries. Each entry is run through
 * ViewConstants.executeNowOrInThread with a WorkProgress. Visible entities are projected to 2D
 * LogicalEntity paths, merged by layer and subgroup, simplified, and turned into strips on a stage
 * sized to their bounding box; text entities become notes. Created stages collect in m_stages,
 * which undo and redo replay, while three shared counters number strips and subgroups across
 * calls.
 */
using ELM.Model;
using static ELM.Model.DMXPatcher;
using ELM.View;
using ELM.View.Stage;
using ELM.ViewModel.Stage;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ELM.Command.Stage
{
	public class ImportDxfCommand : FixtureCommand
	{
		/// <summary>
		/// Running strip number that feeds the DMX address and universe in createStripFromEntity.
		/// It is reset to 0 only when a StageToGenerate has ResetEntityIndex set, so otherwise
		/// numbering continues into the next stage.
		/// </summary>
		int m_stripIndex = 0;

		/// <summary>
		/// Two-digit suffix of generated subgroup names, starting at 1. It advances once per source
		/// entity that produced at least one LogicalEntity.
		/// </summary>
		int m_entityIndex = 1;

		/// <summary>
		/// Three-digit suffix for lines exploded from a polyline when one strip per line is wanted;
		/// reset to 1 at the start of each polyline.
		/// </summary>
		int m_subEntityIndex = 1;

		/// <summary>
		/// Every stage created by this command; undo and redo act on the whole list.
		/// </summary>
		List<ELM.Model.Stage> m_stages = new List<ELM.Model.Stage>();

		ELM.View.IMainView m_view = null;

		string m_dxfFile = null;

		public ImportDxfCommand(ELM.View.IMainView view, string dxfFile)
		{
			m_view = view;
			m_dxfFile = dxfFile;
		}

		#region interface FixtureCommand
		public IEnumerable<StripFixture> OriginalFixtures { get { return Array.Empty<StripFixture>(); } }

		public IEnumerable<StripFixture> ModifiedFixtures { get { return Array.Empty<StripFixture>(); } }
		#endregion

		/// <summary>
		/// First throws when no stage was created, so read this only after execute returned true.
		/// </summary>
		public ELM.Model.Stage Stage
		{
			get
			{
				return m_stages.First();
			}
		}

		/// <summary>
		/// Returns false when the dialog is cancelled, nothing usable is selected, or no stage
		/// results. On any exception the stages already added are removed before rethrowing.
		/// </summary>
		public bool execute()
		{
			try
			{
				string fileName = Path.GetFileNameWithoutExtension(m_dxfFile);

				DxfDocument doc = DxfDocument.Load(m_dxfFile);
				if (doc == null)
					throw new Exception(ELM.Lang.FileCorrupted);

				var window = new ELM.View.Stage.ImportDXFWindow(doc.Layers);
				if (window.ShowDialog() != true)
					return false;

				// Kept in a property because createLogicalEntityFrom reads it for each entity
				// while stages are generated.
				CreateOneStripPerLine = window.CreateOneStripPerLine;

				var selectedLayers = window.SelectedLayers.ToArray();

				var stagesToGenerate = new List<StageToGenerate>();

				// Produces one entry per layer for each checked projection, in projection order:
				// with layers L1, L2 and front plus top, the order is front L1, front L2, top L1,
				// top L2.
				if (window.CreateOneStagePerLayer)
				{
					if (window.CreateFront)
					{
						stagesToGenerate.AddRange(enumerateStagesToGenerateForSelectedLayers(doc, selectedLayers, fileName, Vector3.UnitY, Localizer.T("Front.", "géorg")));
					}

					if (window.CreateTop)
					{
						stagesToGenerate.AddRange(enumerateStagesToGenerateForSelectedLayers(doc, selectedLayers, fileName, Vector3.UnitZ, Localizer.T("Top.", "géorz")));
					}

					if (window.CreateSide)
					{
						stagesToGenerate.AddRange(enumerateStagesToGenerateForSelectedLayers(doc, selectedLayers, fileName, Vector3.UnitX, Localizer.T("Side.", "géorx")));
					}
				}
				else
				{
					// Deferred query, enumerated again by each projection's stage, so all three
					// share the same selected entities.
					var otherEntities = doc.Entities.All.Where(a => selectedLayers.Contains(a.Layer));

					if (window.CreateFront)
					{
						stagesToGenerate.Add(new StageToGenerate()
						{
							StageName = fileName + " - " + Localizer.T("Front.", "géorg"),
							Axis = Vector3.UnitY,
							EntityObjects = otherEntities,
							ResetEntityIndex = true
						});
					}

					if (window.CreateTop)
					{
						stagesToGenerate.Add(new StageToGenerate()
						{
							StageName = fileName + " - " + Localizer.T("Top.", "géorz"),
							Axis = Vector3.UnitZ,
							EntityObjects = otherEntities,
							ResetEntityIndex = true
						});
					}

					if (window.CreateSide)
					{
						stagesToGenerate.Add(new StageToGenerate()
						{
							StageName = fileName + " - " + Localizer.T("Side.", "géorx"),
							Axis = Vector3.UnitX,
							EntityObjects = otherEntities,
							ResetEntityIndex = true
						});
					}
				}

				// The merged branch still adds entries when no layer is selected (with empty
				// entity sets), which is why the layer count is checked as well.
				if (stagesToGenerate.Count == 0 || selectedLayers.Length == 0)
				{
					m_view.EventHandler.onInfo(Localizer.T("DXF Import Failed.", "geôx"), "");
					return false;
				}

				var progress = new WorkProgress();
				var result = ViewConstants.executeNowOrInThread(true,
				progressTmp =>
				{
					progressTmp.Title = Localizer.T("Import of stages from DXF file", "gégfdsghfh");

					int stageCount = 0;
					foreach (var toCreate in stagesToGenerate)
					{
						progressTmp.SubTitle = toCreate.StageName + "...";
						if (progressTmp.IsCancelled)
						{
							return;
						}

						// The child progress gets the parent's current percent as offset and
						// 1/count as scale, e.g. 0.25 when four stages are generated.
						var wp = new WorkProgress()
						{
							Parent = progressTmp,
							ParentOffset = progressTmp.Percent,
							ParentScale = 1d / stagesToGenerate.Count
						};

						if (toCreate.ResetEntityIndex)
						{
							m_entityIndex = 1;
							m_stripIndex = 0;
						}
						createStageForEntities(toCreate.EntityObjects, toCreate.Axis, toCreate.StageName, wp);

						stageCount++;
						// After 3 of 4 stages this gives 75.
						progressTmp.Percent = (int)(((double)stageCount / (double)stagesToGenerate.Count) * 100d);
					}
				}, progress);

				// Warnings come from createStageForEntities, such as the strip cap; they are not
				// shown after a cancel.
				if (progress.Warnings.Count > 0 && !progress.IsCancelled)
				{
					WarningsWindow warn = new WarningsWindow("Problem import stage, some 3D object are not taken in account", progress.Warnings);
					warn.ShowDialog();
				}

				if (m_stages.Count == 0)
				{
					m_view.EventHandler.onInfo(Localizer.T("DXF Import Failed.", "geôx"), "");
				}

				// Success needs the executor to report success and at least one stage to exist.
				return result && m_stages.Any();
			}
			catch (Exception)
			{
				// Removes stages already pushed to the console before the failure.
				undo();
				throw;
			}
		}

		/// <summary>
		/// One stage to build: its name, the entities to draw, the projection axis, and whether
		/// strip and entity numbering restart first.
		/// </summary>
		class StageToGenerate
		{
			public string StageName { get; set; }

			public IEnumerable<EntityObject> EntityObjects { get; set; }

			public Vector3 Axis { get; set; }

			public bool ResetEntityIndex { get; set; } = true;
		}

		/// <summary>
		/// Lazily yields one entry per selected layer. ResetEntityIndex is true only for the first
		/// layer, so numbering restarts per projection but runs on across that projection's layers.
		/// </summary>
		IEnumerable<StageToGenerate> enumerateStagesToGenerateForSelectedLayers(DxfDocument doc, IEnumerable<Layer> selectedLayers, string fileName, Vector3 axis, string projectionName)
		{
			foreach (var layer in selectedLayers)
			{
				var otherEntities = doc.Entities.All.Where(a => a.Layer == layer);

				yield return new StageToGenerate()
				{
					StageName = fileName + " - " + layer.Name + " - " + projectionName,
					Axis = axis,
					EntityObjects = otherEntities,
					ResetEntityIndex = layer == selectedLayers.First()
				};
			}
		}

		/// <summary>
		/// A projected 2D path with its grouping: Group holds the layer name, SubGroup the
		/// generated entity name, Color the resolved tag color.
		/// </summary>
		class LogicalEntity
		{
			public string Group { get; set; }

			public string SubGroup { get; set; }

			public System.Windows.Media.Color Color { get; set; }

			public System.Windows.Point[] ControlPoints { get; set; }
		}

		bool CreateOneStripPerLine { get; set; }

		/// <summary>
		/// Entities sharing a Group_SubGroup key, for example all segments of one exploded polyline
		/// when one strip per line is off, are merged into one path. Their control points are
		/// concatenated in order and the first member's color is used. The merged path is
		/// simplified, converted to strips, sized, given notes and published.
		/// </summary>
		void createStageForEntities(IEnumerable<EntityObject> entities, Vector3 axis, string stageName, WorkProgress progress)
		{
			LogicalEntity[] logicalEntities = entities.Where(t => t.IsVisible)
				.SelectMany(c => createLogicalEntityFrom(c, axis))
				.ToLookup(z => z.Group + "_" + z.SubGroup).ToArray()
				.Select(
					group =>
					{
						return new LogicalEntity()
						{
							Group = group.First().Group,
							SubGroup = group.First().SubGroup,
							Color = group.First().Color,
							ControlPoints = removeUnneededControlPoints(group.SelectMany(v => v.ControlPoints).ToList()).ToArray()
						};
					}).ToArray();

			if (logicalEntities.Length == 0)
				return;

			// Caps the stage at 12000 strips and keeps only the first ones, logging a warning.
			if (logicalEntities.Length > 12000)
			{
				progress.logWarning($"Too many strips in the stage '{stageName}' ({logicalEntities.Length} > {12000}), some strips will be removed");
				logicalEntities = logicalEntities.Take(12000).ToArray();
			}

			var minX = logicalEntities.Min(w => w.ControlPoints.Min(x => x.X));
			var minY = logicalEntities.Min(y => y.ControlPoints.Min(@as => @as.Y));
			var maxX = logicalEntities.Max(at => at.ControlPoints.Max(bh => bh.X));
			var maxY = logicalEntities.Max(bw => bw.ControlPoints.Max(by => by.Y));

			// The +1 counts both extreme coordinates: points spanning x 10..40 give width 31, so x
			// 40 maps to 30, which is width - 1.
			var width = maxX - minX + 1;
			var height = maxY - minY + 1;

			var stripes = new List<StripFixture>();
			// Only the front projection (along Y) mirrors X.
			var flipX = axis == Vector3.UnitY;

			var percent = 0;
			foreach (var e in logicalEntities)
			{
				if (progress.IsCancelled)
				{
					return;
				}

				var strip = createStripFromEntity(e, minX, minY, flipX, width, height, m_stripIndex);
				stripes.Add(strip);
				m_stripIndex++;

				percent++;
				progress.Percent = (int)(((double)percent / (double)logicalEntities.Length) * 100d);
			}

			// Each side is rounded up and clamped to 2..250000.
			var stage = new ELM.Model.Stage((int)Constants.restrainValue(Math.Ceiling(width), 2.0, 250000.0), (int)Constants.restrainValue(Math.Ceiling(height), 2.0, 250000.0))
			{
				// Suffixes the name when a stage with the same name already exists.
				Name = ViewConstants.findUniqueItemNameIfDuplicated(stageName, m_view.StagesViewModel.Stages.Select(ch => ch.Name), out var _)
			};
			stage.addFixtures(stripes, userInitiated: false);
			// Notes use the same offsets and mirroring as the strips, and are placed before any
			// resize so they are rescaled with the stage.
			createNotes(entities, minX, minY, flipX, axis, stage);

			// Stages over 50000 on either side are passed to Constants.restrainSize with 50000 as
			// the limit. Each side is then kept at least 2, and the stage is rescaled uniformly.
			if (stage.Width > 50000 || stage.Height > 50000)
			{
				var width2 = stage.Width;
				var height2 = stage.Height;
				Constants.restrainSize(ref width2, ref height2, 50000);
				if (width2 < 2)
					width2 = 2;
				if (height2 < 2)
					height2 = 2;
				stage = ELM.Model.Stage.resize(stage, width2, height2, ELM.Model.Stage.EScaleMode.uniform);
			}

			// Checked again so a cancelled entry never reaches the console or m_stages.
			if (progress.IsCancelled)
			{
				return;
			}

			m_view.Console.addStage(stage);
			m_stages.Add(stage);
		}

		/// <summary>
		/// Scans the original entities, not the merged paths, and turns each visible MText or Text
		/// into a note. X is clamped to 0..width - 30 so the text starts inside the stage; Y is not
		/// clamped. Notes become visible only when at least one was added.
		/// </summary>
		void createNotes(IEnumerable<EntityObject> entities, double minX, double minY, bool flip, Vector3 axis, Model.Stage stage)
		{
			foreach (var e in entities)
			{
				if (!e.IsVisible)
					continue;

				if (e is MText mText)
				{
					var pos = MathHelper.Transform(mText.Position, axis, out _);
					var note = new StageNote()
					{
						Scale = 1,
						Text = mText.PlainText(),
						X = Constants.restrainValue(computeFinalX(pos.X, minX, stage.Width, flip), 0, stage.Width - 30),
						Y = computeFinalY(pos.Y, minY, stage.Height)
					};
					stage.addNote(note);
				}
				else if (e is netDxf.Entities.Text text)
				{
					var pos = MathHelper.Transform(text.Position, axis, out _);
					var note = new StageNote()
					{
						Scale = 1,
						Text = text.Value,
						X = Constants.restrainValue(computeFinalX(pos.X, minX, stage.Width, flip), 0, stage.Width - 30),
						Y = computeFinalY(pos.Y, minY, stage.Height)
					};
					stage.addNote(note);
				}
			}

			stage.IsNotesVisible = stage.Notes.Any();
		}

		/// <summary>
		/// With minX 10 and width 31, x 12 gives 2, or 28 when flipped.
		/// </summary>
		double computeFinalX(double x, double minX, double width, bool flip)
		{
			if (flip)
			{
				return width - 1 - (x - minX);
			}
			return x - minX;
		}

		/// <summary>
		/// Y is always inverted: with minY 0 and height 101, y 0 maps to 100 and y 100 maps to 0.
		/// </summary>
		double computeFinalY(double y, double minY, double height)
		{
			return height - 1 - (y - minY);
		}

		/// <summary>
		/// A path with more than two points whose ends lie less than 1 unit apart is treated as
		/// closed. It loses its duplicate last point and is built as a loop. Strip i gets universe
		/// i / 510 and address i % 510, so strip 600 lands in universe 1 at address 90. White
		/// entities get no tag color.
		/// </summary>
		StripFixture createStripFromEntity(LogicalEntity entity, double minX, double minY, bool flipX, double width, double height, int i)
		{
			var entryStrip = false;
			IEnumerable<System.Windows.Point> controlPoints = entity.ControlPoints;
			//Remove last point if entry point or entry strip
			if (entity.ControlPoints.Length > 2)
			{
				var vector = entity.ControlPoints.First() - entity.ControlPoints.Last();

				if (vector.Length < 1)
				{
					entryStrip = true;
					controlPoints = entity.ControlPoints.Take(entity.ControlPoints.Length - 1);
				}
			}

			var strip = new StripFixture(new Config()
			{
				nbLeds = 2,
				ledType = StripFixture.ELEDType.RGB,
				startAddress = i % 510,
				startUniverse = i / 510
			},
				StripFixture.EDMXUniverseType.none,
				controlPoints.Select(a => new System.Windows.Point(computeFinalX(a.X, minX, width, flipX), computeFinalY(a.Y, minY, height))).ToList(),
				StripGeometry.EStripType.line,
				loop: entryStrip)
			{
				Group2 = entity.Group,
				Group = entity.SubGroup,
				TagColor = !(entity.Color == Colors.White) ? entity.Color : new Nullable<Color>(),

			};

			return strip;
		}

		/// <summary>
		/// Arrays the result so the polyline iterators run, and use m_subEntityIndex, before the
		/// next entity. The index is advanced only when something was produced, so unsupported
		/// types consume no number.
		/// </summary>
		IEnumerable<LogicalEntity> createLogicalEntityFrom(EntityObject entity, Vector3 axis)
		{
			var entitiesToAdd = createLogicalEntityFrom(generateSubGroup(entity), entity, axis, CreateOneStripPerLine).ToArray();
			if (entitiesToAdd.Any())
				m_entityIndex++;
			return entitiesToAdd;
		}

		string generateSubGroup(EntityObject entity)
		{
			// A Line handled while the index is 3 gets a name like Line03.
			return $"{entity.Type}{m_entityIndex:d2}";
		}

		/// <summary>
		/// Splines are sampled with 10 vertices per control point, clamped to 50..1000: 8 control
		/// points give 80, while 3 give 50. Arcs, circles and ellipses become 256-vertex 2D
		/// polylines, recursed with one-per-line off so their segments share one subgroup. Any
		/// other type yields nothing.
		/// </summary>
		IEnumerable<LogicalEntity> createLogicalEntityFrom(string subGroup, EntityObject entity, Vector3 axis, bool createOneEntityPerLine, bool isInSubEntity = false)
		{
			if (entity is Spline spline)
			{
				int stepCount = (int)Constants.restrainValue(10 * spline.ControlPoints.Length, 50, 1000);
				return fromVertexes(subGroup, entity, MathHelper.Transform(spline.PolygonalVertexes(stepCount), axis, out _));
			}
			if (entity is Polyline3D poly3d)
			{
				return fromPolyline3D(subGroup, poly3d, axis, createOneEntityPerLine);
			}
			if (entity is Polyline2D poly2d)
			{
				return fromPolyline2D(subGroup, poly2d, axis, createOneEntityPerLine);
			}
			if (entity is Line line)
			{
				return fromLine(subGroup, line, axis, createOneEntityPerLine, isInSubEntity);
			}
			if (entity is Arc arc)
			{
				return createLogicalEntityFrom(subGroup, arc.ToPolyline2D(256), axis, false);
			}
			if (entity is Circle circle)
			{
				return createLogicalEntityFrom(subGroup, circle.ToPolyline2D(256), axis, false);
			}
			if (entity is Ellipse ellipse)
			{
				return createLogicalEntityFrom(subGroup, ellipse.ToPolyline2D(256), axis, false);
			}

			return Array.Empty<LogicalEntity>();
		}

		/// <summary>
		/// True for splines, 3D polylines, and lines with a non-zero Z at either end.
		/// </summary>
		bool hasZInfo(EntityObject entity)
		{
			if (entity is Spline)
				return true;

			if (entity is Polyline3D)
				return true;

			if (entity is Line line && (line.StartPoint.Z != 0 || line.EndPoint.Z != 0))
				return true;

			return false;
		}

		/// <summary>
		/// Uses the layer color when the entity color converts to white.
		/// </summary>
		IEnumerable<LogicalEntity> fromVertexes(string subGroup, EntityObject o, List<Vector2> vertexes)
		{
			yield return new LogicalEntity()
			{
				Group = o.Layer.Name,
				SubGroup = subGroup,
				Color = o.Color.ToColor() == System.Drawing.Color.White ? System.Windows.Media.Color.FromRgb(o.Layer.Color.R, o.Layer.Color.G, o.Layer.Color.B) : System.Windows.Media.Color.FromRgb(o.Color.R, o.Color.G, o.Color.B),
				ControlPoints = vertexes.Select(a => new System.Windows.Point(a.X, a.Y)).ToArray()
			};
		}

		/// <summary>
		/// Explodes the polyline into segments. A strip per segment is made only when the option is
		/// on and there are fewer than 100 segments. Bulged segments come back as arcs and are
		/// sampled by the arc branch.
		/// </summary>
		IEnumerable<LogicalEntity> fromPolyline2D(string subGroup, Polyline2D p2d, Vector3 axis, bool createOneEntityPerLine)
		{
			m_subEntityIndex = 1;

			var entities = p2d.Explode();
			foreach (var entity in entities)
			{
				foreach (var p in createLogicalEntityFrom(subGroup, entity, axis, entities.Count < 100 && createOneEntityPerLine, isInSubEntity: true))
					yield return p;
			}
		}

		/// <summary>
		/// Same as fromPolyline2D, for 3D polylines.
		/// </summary>
		IEnumerable<LogicalEntity> fromPolyline3D(string subGroup, Polyline3D p3d, Vector3 axis, bool createOneEntityPerLine)
		{
			m_subEntityIndex = 1;
			var entities = p3d.Explode();
			foreach (var entity in entities)
			{
				foreach (var p in createLogicalEntityFrom(subGroup, entity, axis, entities.Count < 100 && createOneEntityPerLine, isInSubEntity: true))
					yield return p;
			}
		}

		/// <summary>
		/// Inside a polyline with one strip per line, each line gets its own subgroup suffix such
		/// as _SL001, _SL002, so the merge step keeps the lines apart.
		/// </summary>
		IEnumerable<LogicalEntity> fromLine(string subGroup, Line l, Vector3 axis, bool createOneEntityPerLine, bool isInSubEntity)
		{
			if (isInSubEntity && createOneEntityPerLine)
			{
				subGroup = subGroup + $"_SL{m_subEntityIndex:d3}";
				m_subEntityIndex++;
			}

			Vector2 start = MathHelper.Transform(l.StartPoint, axis, out _);
			Vector2 end = MathHelper.Transform(l.EndPoint, axis, out _);

			// A white line color falls back to its layer color.
			var c = l.Color.ToColor() != System.Drawing.Color.White ? l.Color : l.Layer.Color;

			yield return new LogicalEntity()
			{
				Group = l.Layer.Name,
				SubGroup = subGroup,
				Color = System.Windows.Media.Color.FromRgb(c.R, c.G, c.B),
				ControlPoints = new System.Windows.Point[] { new System.Windows.Point(start.X, start.Y), new System.Windows.Point(end.X, end.Y) }
			};
		}

		/// <summary>
		/// Keeps the first point and a reference direction from the last kept point. Each later
		/// point is predicted by moving the same distance along that direction. If the prediction
		/// misses by more than 1 unit, or the next segment turns more than 60 degrees (PI / 3), the
		/// previous point is kept, the index steps back to re-test from it, and the direction is
		/// recomputed. A straight run of collinear points thus reduces to its two ends. An empty
		/// list makes First throw.
		/// </summary>
		public static List<System.Windows.Point> removeUnneededControlPoints(List<System.Windows.Point> points)
		{
			var result = new List<System.Windows.Point>(points.Count);
			result.Add(points.First());

			var go = true;
			var lastAngle = 0d;
			for (int i = 1; i < points.Count; i++)
			{
				var previous = result.Last();
				var centerPoint = points[i];
				// At the last point the next point is the point itself, so the turn test is
				// skipped.
				var nextPoint = i < points.Count - 1 ? points[i + 1] : centerPoint;

				if (go)
				{
					// angleBetweenTwoPoints gives degrees; dividing by 360 and multiplying by 2 PI
					// converts to radians for Cos and Sin.
					lastAngle = ELM.Model.Constants.angleBetweenTwoPoints(previous.X, previous.Y, nextPoint.X, nextPoint.Y) / 360.0 * 2d * Math.PI;
					go = false;
				}

				var angle2 = ELM.Model.Constants.angleBetweenTwoPoints(centerPoint.X, centerPoint.Y, nextPoint.X, nextPoint.Y) / 360.0 * 2d * Math.PI;

				var deltaAngle = lastAngle - angle2;

				var distance = ELM.Model.Constants.distanceBetweenTwoPoints(previous.X, previous.Y, centerPoint.X, centerPoint.Y);

				var x = distance * Math.Cos(lastAngle) + previous.X;
				var y = distance * Math.Sin(lastAngle) + previous.Y;
				if (Math.Abs(ELM.Model.Constants.distanceBetweenTwoPoints(x, y, centerPoint.X, centerPoint.Y)) > 1 ||
					(centerPoint != nextPoint && Math.Abs(deltaAngle) > Math.PI / 3.0))
				{
					// Guards against adding the same point twice when the mismatch occurs right
					// after a point was kept.
					if (result.Last() != points[i - 1])
					{
						result.Add(points[i - 1]);
						if (i > 1)
						{
							i--;
						}
						go = true;
					}
				}
			}

			// A single input point is returned once, not twice.
			if (points.Count > 1)
				result.Add(points.Last());

			return result;
		}

		/// <summary>
		/// Removes every created stage but keeps the list, so redo can add the same instances back.
		/// </summary>
		public void undo()
		{
			if (m_stages.Any())
			{
				foreach (var item in m_stages)
				{
					m_view.Console.deleteStage(item);
				}
			}
		}

		public void redo()
		{
			if (m_stages.Any())
			{
				foreach (var item in m_stages)
				{
					m_view.Console.addStage(item);
				}
			}
		}

		public string Name
		{
			get
			{
				return "Import DXF File";
			}
		}

		/// <summary>
		/// Imports are never merged with other commands.
		/// </summary>
		public bool canMerge(ELM.Command.Command other)
		{
			return false;
		}

		public void merge(ELM.Command.Command other)
		{
		}
	}
}
