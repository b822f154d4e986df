/*
 * Combines the pixel layers mapped onto each LED strip during one frame and writes the result to
 * the DMX output. A frame starts with beforeEvaluate, which clears all state. Each layer then
 * calls merge or exclude, and evaluate finishes the frame. Layers are matched by MappedString.Key.
 * The first layer for a key is kept as the stored strip, and each later layer is blended into it
 * with the chosen EMergeMode. evaluate drops the excluded keys, writes every remaining strip
 * through the LED writer for its type and then raises AfterEvaluate.
 */
using TalmeZa.Model.Output;
using System.Collections.Generic;

namespace TalmeZa.Model
{
	public sealed class StageMerger
	{
		/// <summary>
		/// Chooses how merge combines a layer with the strip already stored under the same key; the
		/// per-pixel math for each mode is done by the pixel type's own methods (add, min, max,
		/// screen and so on).
		/// </summary>
		public enum EMergeMode
		{
			overwrite,
			add,
			subtract,
			multiply,
			screen,
			overlay,
			darken,
			lighten,
			difference,
			blackkey,
			intensity
		}

		public delegate void AfterEvaluateHandler();
		/// <summary>
		/// Raised once at the end of evaluate, after every remaining strip has been written to the
		/// output buffers.
		/// </summary>
		public event AfterEvaluateHandler AfterEvaluate;

		/// <summary>
		/// Merged result per strip key for the current frame. The first MappedString merged under a
		/// key is stored itself, not a copy, so later merges change that object's pixels in place.
		/// </summary>
		private Dictionary<int, MappedString> m_strips = new Dictionary<int, MappedString>();
		/// <summary>
		/// Keys dropped in evaluate; a key listed twice is harmless because removing an absent key
		/// does nothing.
		/// </summary>
		private List<int> m_excludedStripKeys = new List<int>();

		/// <summary>
		/// Must run before the frame's merges; otherwise strips from the previous frame stay stored
		/// and new layers are blended into them.
		/// </summary>
		public void beforeEvaluate()
		{
			m_strips.Clear();
			m_excludedStripKeys.Clear();
		}

		/// <summary>
		/// Takes effect only in evaluate, so the strip is dropped whether exclude is called before
		/// or after the merges for the same key.
		/// </summary>
		public void exclude(MappedString mapped)
		{
			m_excludedStripKeys.Add(mapped.Key);
		}

		public void merge(EMergeMode mode, double activation, MappedString mapped)
		{
			MappedString current = null;
			// current stays null when no layer has been stored for this key yet, which sends
			// control to the first-layer branch at the bottom.
			m_strips.TryGetValue(mapped.Key, out current);

			if (current != null)
			{
				// Merge
				if( activation > 0.0d )
				{
					// Apply the color mult to the current first, so that we merge with the real base first
					// Otherwise, remaining image from previous mapping would be merged with the colormult from beyond
					if (mode != EMergeMode.overwrite)
					{
						current.applyColorMult();
					}

					// The layer's colour multipliers are baked into its pixels before any mode
					// reads them.
					mapped.applyColorMult();

					switch (mode)
					{
						case EMergeMode.overwrite:
							{
                                // Pixels whose point has X equal to 65535 keep the current value;
                                // the loop is bounded by the shortest of the three arrays.
                                if (mapped.AnyUnmappedPoints) {
                                    current.applyColorMult();
                                    for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length && i < mapped.Points.Length; ++i) {
                                        if (mapped.Points[i].X != 65535) {
                                            current.Pixels[i] = mapped.Pixels[i];
                                        }
                                    }
                                }
								// Overwrite only if enough pixels
								else if (mapped.Pixels.Length >= current.Pixels.Length)
								{
									// A layer at least as long as the current strip replaces the
									// stored object entirely, and the old pixels are discarded.
									m_strips[mapped.Key] = mapped;
								}
								else
								{
									// Do not apply mix values when copying channel's pixels
									current.applyColorMult();
									// A shorter layer only overwrites its own span. Example:
									// current has 20 pixels and mapped has 12, so pixels 0–11 come
									// from mapped and 12–19 keep their current values.
									for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i)
									{
										current.Pixels[i] = mapped.Pixels[i];
									}
								}
							}
							break;

						case EMergeMode.add:
							{
								// Like every mode below, pixels past the end of the shorter array
								// are left untouched here.
								for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i)
								{
									current.Pixels[i].add(mapped.Pixels[i]);
								}
							}
							break;

						case EMergeMode.subtract:
							{
								for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i)
								{
									current.Pixels[i].substract(mapped.Pixels[i]);
								}
							}
							break;

						case EMergeMode.darken:
                            // Same skip rule as overwrite: when the layer has points with X equal
                            // to 65535, those pixels are not darkened.
                            if (mapped.AnyUnmappedPoints) {
                                for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length && i < mapped.Points.Length; ++i) {
                                    if (mapped.Points[i].X != 65535) {
                                        current.Pixels[i].min(mapped.Pixels[i]);
                                    }
                                }
                            } else {
                                for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i) {
                                    current.Pixels[i].min(mapped.Pixels[i]);
                                }
                            }
							break;

						case EMergeMode.lighten:
							{
								for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i)
								{
									current.Pixels[i].max(mapped.Pixels[i]);
								}
							}
							break;

						case EMergeMode.multiply:
                            if (mapped.AnyUnmappedPoints) {
                                for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length && i < mapped.Points.Length; ++i) {
                                    if (mapped.Points[i].X != 65535) {
                                        current.Pixels[i].mult(mapped.Pixels[i]);
                                    }
                                }
                            } else {
                                for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i) {
                                    current.Pixels[i].mult(mapped.Pixels[i]);
                                }
                            }
							break;

						case EMergeMode.screen:
                            if (mapped.AnyUnmappedPoints) {
                                for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length && i < mapped.Points.Length; ++i) {
                                    if (mapped.Points[i].X != 65535) {
                                        current.Pixels[i].screen(mapped.Pixels[i]);
                                    }
                                }
                            } else {
                                for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i) {
                                    current.Pixels[i].screen(mapped.Pixels[i]);
                                }
                            }
							break;

						case EMergeMode.overlay:
                            if (mapped.AnyUnmappedPoints) {
                                for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length && i < mapped.Points.Length; ++i) {
                                    if (mapped.Points[i].X != 65535) {
                                        current.Pixels[i].overlay(mapped.Pixels[i]);
                                    }
                                }
                            } else {
                                for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i) {
                                    current.Pixels[i].overlay(mapped.Pixels[i]);
                                }
                            }
							break;

						case EMergeMode.difference:
							{
								for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i)
								{
									current.Pixels[i].difference(mapped.Pixels[i]);
								}
							}
							break;

						case EMergeMode.blackkey:
							{
								for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i)
								{
									// Leave target pixel unchanged is merge pixel is black
									if(mapped.Pixels[i].R!=0 || mapped.Pixels[i].G!=0 || mapped.Pixels[i].B!=0)
										current.Pixels[i] = mapped.Pixels[i];
								}
							}
							break;

						case EMergeMode.intensity:
							if (mapped.AnyUnmappedPoints) {
								// Below full activation the layer is blended with weight 1 -
								// activation. Example: activation 0.3 passes 0.7 to blend. At 1.0
								// or above, the pixels are copied directly.
								if (activation < 1.0) {
									double invact = 1.0 - activation;
									for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length && i < mapped.Points.Length; ++i) {
										if (mapped.Points[i].X != 65535) {
											current.Pixels[i].blend(invact, mapped.Pixels[i]);
										}
									}
								}
								else {
									for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length && i < mapped.Points.Length; ++i) {
										if (mapped.Points[i].X != 65535) {
											current.Pixels[i] = mapped.Pixels[i];
										}
									}
								}
							}
							else if (activation < 1.0) {
								double invact = 1.0 - activation;
								for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i) {
									current.Pixels[i].blend(invact, mapped.Pixels[i]);
								}
							}
							else {
								for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i) {
									current.Pixels[i] = mapped.Pixels[i];
								}
							}
							break;
					}

					// If less leds at the current position, update the key to take the new strip instead
					{
						// When the layer is longer, it becomes the stored strip and the merged
						// pixels are copied into its front. Example: current 10 pixels, mapped 16
						// pixels, so 0–9 hold the merge result and 10–15 keep the layer's own
						// values.
						if (mapped.Pixels.Length > current.Pixels.Length)
						{
							m_strips[mapped.Key] = mapped;

							// Copy bg in front of the strip
							if (mode != EMergeMode.overwrite || mapped.AnyUnmappedPoints)
							{
								// Overwrite without unmapped points is excluded here because its
								// pixels already hold the layer values.
								for (int i = 0; i < current.Pixels.Length && i < mapped.Pixels.Length; ++i)
								{
									mapped.Pixels[i] = current.Pixels[i];
								}
							}
						}
					}
				}
			}
			else if( mode != EMergeMode.multiply
				    && mode != EMergeMode.subtract
				    && mode != EMergeMode.overlay)
			{
				m_strips[mapped.Key] = mapped;
			}
		}

		// Apply light to strips
		public void evaluate(OutputManager output)
		{
			// Exclusions are applied before writing, so an excluded key is never output, however
			// many layers were merged into it.
			foreach(int key in m_excludedStripKeys)
			{
				m_strips.Remove(key);
			}

			foreach (MappedString strip in m_strips.Values)
			{
				var writer = output.LEDWriterFor(strip.LEDType);
				var buffers = output.universeBuffersFor(strip.DMXUniverseType);
				// Writers that accept multipliers get the raw pixels plus the three factors.
				// Otherwise the factors are baked into the pixels first, which changes the stored
				// strip's pixel values.
				if (writer.SupportColorMult)
				{
					writer.write(buffers, strip.DMXAddresses, strip.Pixels, strip.redMult, strip.greenMult, strip.blueMult);
				}
				else
				{
					strip.applyColorMult();
					writer.write(buffers, strip.DMXAddresses, strip.Pixels);
				}
			}

			if( AfterEvaluate != null )
				AfterEvaluate();
		}

		/// <summary>
		/// Returns the merged strip stored for the same key, or null if nothing was stored this
		/// frame or it was removed as excluded by evaluate.
		/// </summary>
		public MappedString getCorrespondingMergedStrip(MappedString strip)
		{
			MappedString current = null;
			m_strips.TryGetValue(strip.Key, out current);
			return current;
		}
	}
}
