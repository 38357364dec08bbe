using HelixToolkit.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ObvoTia.VehicleEditor.Properties;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

namespace ObvoTia.VehicleEditor
{
    /// <summary>
    ///     What's displayed when the Editor is running.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        ///     Title name of the Editor.
        /// </summary>
        const string NAME = "DalnoVo' ObvoTia' Vehicle Editor";

        /// <summary>
        ///     Number of tires in a vehicle.
        /// </summary>
        const int TIRES_COUNT = 4;

        /// <summary>
        ///     Distance between the cameras and the center of the scene.
        /// </summary>
        float cameraDistance = 5;

        /// <summary>
        ///     Group of 3D models in the viewport.
        /// </summary>
        Model3DGroup viewportModelGroup;

        /// <summary>
        ///     Texture of the vehicle_default model.
        /// </summary>
        TileBrush brush;

        /// <summary>
        ///     Essentialy content of the .yaml file.
        /// </summary>
        CustomVehicleDefinition sheet;

        /// <summary>
        ///     Window used to display and edit vehicle's handling.
        /// </summary>
        HandlingWindow handlingWindow;

        /// <summary>
        ///     Current directory.
        /// <para>See <see cref="sheet"/></para>
        /// </summary>
        string workingDirectory;

        /// <summary>
        ///     Vehicle's 3D model as a group.
        /// </summary>
        Model3DGroup vehicleModel;

        /// <summary>
        ///     Main constructor, doing basically everything.
        /// </summary>
        public MainWindow()
        {
            /// Initializes window's components.
            InitializeComponent();

            /// Creates a brand new handling window.
            handlingWindow = new HandlingWindow();

            /// Loading default vehicle texture.
            Image image = new Image { Source = Toolkit.ToBitmapImage(Properties.Resources.CarTexture) };
            // Sized to the bitmap's pixels so the VisualBrush below renders the whole texture at
            // full resolution instead of the default layout size.
            image.Width = image.Source.Width;
            image.Height = image.Source.Height;
            RenderOptions.SetCachingHint(image, CachingHint.Cache);
            // Nearest-neighbor scaling keeps texture pixels sharp when magnified on the models.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);

            // Viewport is the absolute 0..1 square that texture coordinates address, and Viewbox
            // is given in pixels, so the whole image maps onto UV 0..1.
            brush = new VisualBrush(image);
            brush.Viewport = new Rect(0, 0, 1, 1);
            brush.ViewportUnits = BrushMappingMode.Absolute;
            brush.Viewbox = new Rect(0, 0, image.Source.Width, image.Source.Height);
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            brush.TileMode = TileMode.None;
            brush.Stretch = Stretch.UniformToFill;

            // One group is shared by all four viewports, so adding or removing a model here shows
            // up in every view at once.
            viewportModelGroup = new Model3DGroup();
            viewportModelGroup.Children = new Model3DCollection();

            /// Adding the vehicle model in the viewports.
            Viewport.Children.Add(new ModelVisual3D
            {
                Content = viewportModelGroup
            });
            Viewport_Top.Children.Add(new ModelVisual3D
            {
                Content = viewportModelGroup
            });
            Viewport_Front.Children.Add(new ModelVisual3D
            {
                Content = viewportModelGroup
            });
            Viewport_Side.Children.Add(new ModelVisual3D
            {
                Content = viewportModelGroup
            });

            // Each viewport gets its own gizmo visuals, since a Visual3D can only have one parent.
            AddGizmoToViewport(Viewport);
            AddGizmoToViewport(Viewport_Side);
            AddGizmoToViewport(Viewport_Top);
            AddGizmoToViewport(Viewport_Front);

            /// Position camera correctly.
            (Viewport_Top.Camera as OrthographicCamera).Position = new Point3D(0, cameraDistance, 0);
            (Viewport_Top.Camera as OrthographicCamera).LookDirection = new Vector3D(0, -cameraDistance, 0);
            (Viewport_Side.Camera as OrthographicCamera).Position = new Point3D(0, 0, cameraDistance);
            (Viewport_Side.Camera as OrthographicCamera).LookDirection = new Vector3D(0, 0, -cameraDistance);
            (Viewport_Front.Camera as OrthographicCamera).Position = new Point3D(cameraDistance, 0, 0);
            (Viewport_Front.Camera as OrthographicCamera).LookDirection = new Vector3D(-cameraDistance, 0, 0);

            // Starts with no working directory, which also sets the initial title.
            SetWorkingDirectory(null);

            RefreshButtonsAvailability();

            // With no sheet loaded yet, this shows the built-in tire at the default positions used
            // in RefreshTiresPosition.
            LoadTires();

            // With no sheet this only clears, so no arrow appears until a vehicle is created or
            // opened.
            RefreshHeadlights();

            /// Make a timer start to get called every 16 ms
            DispatcherTimer tickTimer = new DispatcherTimer();
            tickTimer.Tick += Tick;
            // A 16 ms interval gives roughly 60 updates per second; DispatcherTimer ticks on the
            // UI thread, so Tick can set the camera directly.
            tickTimer.Interval = new TimeSpan(0, 0, 0, 0, 16);
            tickTimer.Start();
        }

        /// <summary>
        ///     Add a colored cross in the viewport to ensure the position of the camera.
        /// </summary>
        /// <param name="viewport">Viewport in which the cross will be added.</param>
        void AddGizmoToViewport(Viewport3D viewport)
        {
            // Half-length of each gizmo axis: the pipes span -0.4 to 0.4, with a diameter of 0.05.
            float gizmoDimensions = 0.4f;

            DiffuseMaterial material = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(0, 0, 255)));

            /// Z axis
            viewport.Children.Add(new PipeVisual3D
            {
                Diameter = gizmoDimensions / 8,
                Point1 = new Point3D(0, 0, -gizmoDimensions),
                Point2 = new Point3D(0, 0, gizmoDimensions),
                Material = material
            });

            /// Y axis
            viewport.Children.Add(new PipeVisual3D
            {
                Diameter = gizmoDimensions / 8,
                Point1 = new Point3D(0, gizmoDimensions, 0),
                Point2 = new Point3D(0, -gizmoDimensions, 0),
                Material = material
            });

            /// X axis
            viewport.Children.Add(new PipeVisual3D
            {
                Diameter = gizmoDimensions / 8,
                Point1 = new Point3D(gizmoDimensions, 0, 0),
                Point2 = new Point3D(-gizmoDimensions, 0, 0),
                Material = material
            });
        }

        /// <summary>
        ///     Updates the arrow indicating headlights position everytime the corresponding slider moves,
        ///     and refreshes the view.
        /// <para>See <see cref="HeadlightsSlider"/></para>
        /// </summary>
        private void RefreshHeadlights(object sender, EventArgs e)
        {
            if (sheet == null)
                return;

            // Stores the slider value before redrawing, because the arrow is built from the sheet,
            // not from the slider.
            sheet.HeadlightsHeight = (float)HeadlightsSlider.Value;

            RefreshHeadlights();
        }

        ArrowVisual3D headlightsArrow;

        /// <summary>
        ///     Recreates the arrow indicating headlights position and displays it in the viewport.
        /// <para>See <see cref="headlightsArrow"/></para>
        /// </summary>
        private void RefreshHeadlights()
        {
            /// Remove the old one.
            if (headlightsArrow != null)
            {
                // The arrow only ever lives in the side view.
                Viewport_Side.Children.Remove(headlightsArrow);
            }

            if (sheet == null)
                return;

            // Example: a height of 1.5 gives an arrow from (0, 1.5, 5) to (2, 1.3, 5), tilted
            // slightly down.
            headlightsArrow = new()
            {
                Diameter = 0.3,
                HeadLength = 1,
                Point1 = new Point3D(0, sheet.HeadlightsHeight, 5),
                Point2 = new Point3D(2, sheet.HeadlightsHeight - 0.2f, 5),
                Material = new EmissiveMaterial(new SolidColorBrush(
                    Color.FromRgb(255, 0, 0)
                ))
            };

            Viewport_Side.Children.Add(headlightsArrow);
        }

        /// <summary>
        ///     Position's the camera a bit further for each frame.
        /// </summary>
        private void Tick(object sender, EventArgs e)
        {
            // Seconds since DateTime.MinValue serve as the angle, so the camera turns one radian
            // per second, a full orbit in about 6.3 s. The look direction is the negated position,
            // so the camera always aims at the origin.
            double secondsEllapsed = (DateTime.Now - DateTime.MinValue).TotalSeconds;
            (Viewport.Camera as PerspectiveCamera).Position = new Point3D(Math.Sin(secondsEllapsed) * cameraDistance, cameraDistance, Math.Cos(secondsEllapsed) * cameraDistance);
            (Viewport.Camera as PerspectiveCamera).LookDirection = new Vector3D(-Math.Sin(secondsEllapsed) * cameraDistance, -cameraDistance, -Math.Cos(secondsEllapsed) * cameraDistance);
        }

        /// <summary>
        ///     Load a vehicle definition sheet file.
        /// </summary>
        private void BrowseCarFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog opendlg = new OpenFileDialog();

            bool? result = opendlg.ShowDialog(this);
            if (result == true)
            {
                string filePath = opendlg.FileName;

                // IgnoreUnmatchedProperties lets sheets with keys unknown to
                // CustomVehicleDefinition still load.
                CustomVehicleDefinition def = new DeserializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build().Deserialize<CustomVehicleDefinition>(File.ReadAllText(filePath));
                var dir = System.IO.Path.GetDirectoryName(filePath);

                // Must run before loading the models, because model and tire paths in the sheet
                // are relative to the sheet's folder.
                SetWorkingDirectory(dir);

                /// Loads associated model
                if (def.ModelPath != null)
                {
                    LoadModel(System.IO.Path.Combine(dir, def.ModelPath));
                }

                /// Loads associated tires model, if existing
                if (def.HasCustomTires)
                {
                    LoadTires(def.FrontTiresModelPath);
                }
                else
                {
                    LoadTires();
                }

                /// Reloads model from stats
                ReloadFromStats(def);

                // Assigned only after ReloadFromStats; change handlers fired while the controls
                // are filled act on the previous sheet, or return early when none is loaded.
                sheet = def;

                /// Makes everything refresh like that
                RefreshTiresPosition();
                // The explicit refreshes below redraw from the new sheet.
                RefreshHeadlights();

                RefreshButtonsAvailability();
            }
        }

        /// <summary>
        ///     Updates window title.
        /// </summary>
        void UpdateTitle()
        {
            if (workingDirectory == null)
            {
                this.Title = NAME + " - <NO WORKING DIRECTORY - PLEASE SAVE ONCE>";
            }
            else
            {
                this.Title = NAME + " - <Working in " + workingDirectory + ">";
            }
        }

        /// <summary>
        ///     Saves everything as a .yml file, the extension the game loads.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Only reachable with a sheet loaded, because RefreshButtonsAvailability disables this
            // button otherwise.
            SaveFileDialog dialog = new() { DefaultExt = ".yml", Filter = "Vehicle (*.yml)|*.yml" };
            bool? result = dialog.ShowDialog(this);
            if (result == true)
            {
                sheet.Id = VehicleIDBox.Text;
                sheet.Weight = (float)WeightSlider.Value;

                // Engine class thresholds: below 1.5 LIGHT, 1.5 up to below 6 MEDIUM, 6 and above
                // HEAVY.
                if (sheet.Weight < 1.5f)
                {
                    sheet.EngineType = EEngine.LIGHT;
                }
                else if (sheet.Weight < 6.0f)
                {
                    sheet.EngineType = EEngine.MEDIUM;
                }
                else
                {
                    sheet.EngineType = EEngine.HEAVY;
                }

                // Heavier means lower pitch: weight 0 gives 1.5, 5 gives 1.0, 10 gives 0.5.
                sheet.PitchMultiplier = 1.5f - (sheet.Weight / 10f);

                string dir = System.IO.Path.GetDirectoryName(dialog.FileName);
                // The save folder becomes the working directory, so paths typed afterwards resolve
                // against it.
                SetWorkingDirectory(dir);
                File.WriteAllText(dialog.FileName, new YamlDotNet.Serialization.SerializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).Build().Serialize(sheet));
            }
        }

        /// <summary>
        ///     Loads a .obj model vehicle.
        /// </summary>
        /// <param name="objFilePath">.obj file path.</param>
        private void LoadModel(string objFilePath)
        {
            // A missing file leaves the current model in place.
            if (!File.Exists(objFilePath))
            {
                MessageBox.Show("Could not find model " + objFilePath);
                return;
            }

            viewportModelGroup.Children.Remove(vehicleModel);

            ObjReader objReader = new ObjReader(System.Windows.Threading.Dispatcher.CurrentDispatcher);
            objReader.DefaultMaterial = new DiffuseMaterial(brush);

            using (FileStream objStream = new FileStream(objFilePath, FileMode.Open, FileAccess.Read))
            {
                StringBuilder objContent = new StringBuilder();

                using (StreamReader sr = new StreamReader(objStream, Encoding.UTF8))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        // Material lines are dropped so the reader never looks for .mtl files, and
                        // every face falls back to DefaultMaterial, the car texture brush.
                        if ((!line.StartsWith("mtllib")) && (!line.StartsWith("usemtl")))
                        {
                            objContent.AppendLine(line);
                        }
                    }
                }

                // The filtered text is re-encoded as UTF-8 because ObjReader reads from a stream.
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(objContent.ToString())))
                {
                    vehicleModel = objReader.Read(ms);
                }
            }

            viewportModelGroup.Children.Add(vehicleModel);

            UpdateTitle();
        }

        /// <summary>
        ///     List containing tire models.
        /// </summary>
        List<Model3DGroup> tires = new();

        /// <summary>
        ///     Length used for ground checks, derived from the tire model's height.
        /// </summary>
        float groundCheckLength;

        /// <summary>
        ///     Loads a .obj model tire.
        ///     It also calls <see cref="RefreshTiresPosition"/>.
        /// </summary>
        /// <param name="objFilePath">.obj file path.</param>
        private void LoadTires(string objFilePath = null)
        {
            /// Remove current tires from view
            for (int i = 0; i < tires.Count; i++)
            {
                // Each tire is detached from the shared group before the list is cleared, or old
                // tires would stay visible.
                var tire = tires[i];
                viewportModelGroup.Children.Remove(tire);
                Console.WriteLine($"Removing tire {tire.GetHashCode()} from model group");
            }
            tires.Clear();

            ObjReader objReader = new ObjReader(System.Windows.Threading.Dispatcher.CurrentDispatcher);
            objReader.DefaultMaterial = new DiffuseMaterial(brush);

            /// Adds tires objects
            for (int i = 0; i < TIRES_COUNT; i++)
            {
                // The source is read once per tire so each tire is a separate group that can take
                // its own transform. A null path means the embedded tire. Otherwise
                // workingDirectory must be set; Path.Combine returns a rooted path unchanged, so
                // absolute paths also work.
                using (MemoryStream objStream = new MemoryStream(objFilePath == null ? Properties.Resources.TireObj : File.ReadAllBytes(System.IO.Path.Combine(workingDirectory, objFilePath))))
                {
                    var tireObjGroup = objReader.Read(objStream);

                    tires.Add(tireObjGroup);
                    viewportModelGroup.Children.Add(tireObjGroup);
                    // Tire height plus a 0.1 margin, e.g. a 0.6-tall tire gives 0.7.
                    // ReloadFromStats later overwrites it with the sheet's value.
                    groundCheckLength = (float)tireObjGroup.Bounds.SizeY + 0.1f;

                    Console.WriteLine($"Adding tire {i} from {objFilePath ?? "RESOURCES"}");
                }
            }
            Console.WriteLine($"Ground check length is now {groundCheckLength}");

            RefreshTiresPosition();
        }

        /// <summary>
        ///     Reload every caracteristics of the model from current <see cref="CustomVehicleDefinition"/>.
        /// </summary>
        /// <param name="sheet"><see cref="CustomVehicleDefinition"/>.</param>
        private void ReloadFromStats(CustomVehicleDefinition sheet)
        {
            // Refreshes color count radio button
            foreach (RadioButton radio in ColorRadioGrid.Children)
            {
                var radioValue = radio.Content.ToString();

                // Matches on the label text "1", "2" or "3". A count with no matching label leaves
                // the previous selection checked. Checking a button raises
                // ColorRadioButtonChecked.
                if (radioValue == sheet.ColorCount.ToString())
                {
                    radio.IsChecked = true;
                }
            }

            // Refreshes textboxes
            VehicleIDBox.Text = sheet.Id;
            // Setting these raises TextChanged, which runs the path handlers.
            ModelPathBox.Text = sheet.ModelPath;
            TiresModelPathBox.Text = sheet.FrontTiresModelPath;

            /// Refreshes sliders
            WeightSlider.Value = sheet.Weight;
            BackTiresSlider.Value = sheet.RearTiresPosition;
            FrontTiresSlider.Value = sheet.FrontTiresPosition;
            TiresSpacingSlider.Value = sheet.TiresSpacing;
            TiresHeightSlider.Value = sheet.TiresHeight;
            HeadlightsSlider.Value = sheet.HeadlightsHeight;
            // The sheet's stored value takes precedence over the one derived from the tire model.
            groundCheckLength = sheet.GroundCheckLength;

            /// Reload handling window
            handlingWindow.LoadStats(sheet);
        }

        /// <summary>
        ///     Loads front tires model when its path changes (is typed).
        /// </summary>
        private void LoadTiresModelIfExists(object sender, RoutedEventArgs e)
        {
            if (sheet == null)
                return;

            if (!(sender is TextBox box))
                return;

            // The path is stored even without a working directory; the model only loads once one
            // is set.
            sheet.FrontTiresModelPath = box.Text;

            if (workingDirectory == null)
                return;

            // "<default>" or an empty box selects the built-in tire.
            if (sheet.FrontTiresModelPath == "<default>" || sheet.FrontTiresModelPath.Length == 0)
            {
                LoadTires();
                return;
            }

            // A half-typed path can make Path.Combine or the read throw; any failure falls back to
            // the built-in tire.
            try
            {
                var path = System.IO.Path.Combine(workingDirectory, box.Text);
                if (File.Exists(path))
                {
                    LoadTires(path);
                }
                else
                {
                    LoadTires();
                }

            }
            catch
            {
                LoadTires();
            }
        }

        /// <summary>
        ///     Loads vehicle model when its path changes (is typed).
        /// </summary>
        private void LoadModelIfExists(object sender, RoutedEventArgs e)
        {
            if (sheet == null)
                return;

            if (!(sender is TextBox box))
                return;

            sheet.ModelPath = box.Text;

            if (workingDirectory == null)
                return;

            var path = System.IO.Path.Combine(workingDirectory, box.Text);
            if (File.Exists(path))
            {
                LoadModel(path);
            }
        }

        /// <summary>
        ///     Updates color count value.
        /// </summary>
        private void ColorRadioButtonChecked(object sender, RoutedEventArgs e)
        {
            if (!(sender is RadioButton radio))
                return;

            if (sheet == null)
                return;

            // The labels are always "1", "2" or "3", so the parse cannot fail.
            sheet.ColorCount = Convert.ToInt32(radio.Content.ToString());
        }

        /// <summary>
        ///     Creates a new <see cref="sheet"/>.
        /// </summary>
        private void NewVehicleButton_Click(object sender, RoutedEventArgs e)
        {
            CustomVehicleDefinition def = new CustomVehicleDefinition();
            // The suffix is only the current millisecond (0–999), so generated IDs can repeat.
            def.Id = string.Format("MyCar_{0}", DateTime.Now.Millisecond);
            ReloadFromStats(def);
            sheet = def;

            /// Makes everything refresh like that
            RefreshHeadlights();
            RefreshTiresPosition();
            // A new vehicle has no folder until it is saved, so typed model paths are stored but
            // not loaded yet.
            SetWorkingDirectory(null);

            RefreshButtonsAvailability();
        }

        /// <summary>
        ///     Opens the handling window.
        /// </summary>
        private void HandlingWindowButton_Click(object sender, RoutedEventArgs e)
        {
            handlingWindow.LoadStats(sheet);
            handlingWindow.ShowDialog();
            // A WPF window cannot be shown again after it closes, so a fresh one is created for
            // the next click.
            handlingWindow = new HandlingWindow();
        }

        /// <summary>
        ///     Headlights color picking; currently does nothing.
        /// </summary>
        private void PickHeadlightsColor_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        ///     Updates values of every sliders.
        /// </summary>
        private void RefreshTiresPosition(object sender, RoutedEventArgs e)
        {
            if (sheet == null)
                return;

            sheet.TiresSpacing = (float)TiresSpacingSlider.Value;
            sheet.TiresHeight = (float)TiresHeightSlider.Value;
            sheet.RearTiresPosition = (float)BackTiresSlider.Value;
            sheet.FrontTiresPosition = (float)FrontTiresSlider.Value;

            // Hover points are placed symmetrically using the larger axle offset: front 1.5 and
            // rear -2 give hover points at 2 and -2.
            sheet.HoverPointsSpacing = sheet.TiresSpacing;
            sheet.RearHoverPointsPosition = -Math.Max(sheet.FrontTiresPosition, -sheet.RearTiresPosition);
            sheet.FrontHoverPointsPosition = Math.Max(sheet.FrontTiresPosition, -sheet.RearTiresPosition);

            // Hover points sit 0.1 above the tires, e.g. a tire height of 0 gives 0.1.
            sheet.HoverPointsHeight = sheet.TiresHeight + 0.1f;

            RefreshTiresPosition();
        }

        /// <summary>
        ///     Updates values of every tires models.
        /// </summary>
        private void RefreshTiresPosition()
        {
            if (tires.Count == 0)
                return;

            // Transforms are assigned by index, so exactly TIRES_COUNT tires are required.
            if (tires.Count != TIRES_COUNT)
            {
                MessageBox.Show("Wrong number of tires: expected " + TIRES_COUNT.ToString() + ", got " + tires.Count.ToString());
                return;
            }

            // Defaults apply when no sheet is loaded: front 1, rear -1, spacing 2, height 0.
            var FrontTiresPosition = sheet?.FrontTiresPosition ?? 1;
            var RearTiresPosition = sheet?.RearTiresPosition ?? -1;
            var TiresSpacing = sheet?.TiresSpacing ?? 2;
            var TiresHeight = sheet?.TiresHeight ?? 0;

            // Tires on the -Z side are turned 180° about Y before being translated, so they spin
            // in place and face outward. Spacing 2 puts the tires at z = -1 and z = 1.
            tires[0].Transform = new Transform3DGroup { Children = new Transform3DCollection { new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 180)), new TranslateTransform3D(FrontTiresPosition, TiresHeight, -TiresSpacing / 2) } };
            tires[1].Transform = new TranslateTransform3D(FrontTiresPosition, TiresHeight, TiresSpacing / 2);

            tires[2].Transform = new Transform3DGroup { Children = new Transform3DCollection { new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 180)), new TranslateTransform3D(RearTiresPosition, TiresHeight, -TiresSpacing / 2) } };
            tires[3].Transform = new TranslateTransform3D(RearTiresPosition, TiresHeight, TiresSpacing / 2);
        }

        /// <summary>
        ///     Enables or disables buttons depending on whether or not a working sheet is currently loaded.
        /// </summary>
        private void RefreshButtonsAvailability()
        {
            HandlingWindowButton.IsEnabled = sheet != null;
            SaveButton.IsEnabled = sheet != null;
        }

        /// <summary>
        ///     Sets current working directory.
        /// </summary>
        /// <param name="workingDirectory">New value. Pass null to delete.</param>
        private void SetWorkingDirectory(string workingDirectory)
        {
            this.workingDirectory = workingDirectory;
            UpdateTitle();
        }
    }
}
