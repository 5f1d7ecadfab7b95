/*
 * Provides an image-annotation window where the user draws rectangles, circles, polygons and
 * points over an opened image and saves them as a JSON document. Opening an image sets _image and
 * _imagePath and a default JSON path. The mouse and key handlers build shapes into _shapes, and
 * RenderShapes rebuilds the overlay canvas from that collection plus any polygon still being
 * drawn. SaveJson copies the image into the image output folder and writes the JSON with an image
 * path relative to the JSON folder. Output folders come from the registry or fallback locations at
 * startup, and the window closes on load if the account service reports no active license.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using FenviTro.Licensing;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace LabelMeDesktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Current-user registry subkey that holds the chosen output folders. It is read once at
    /// startup and written only when a folder is picked through a dialog, which passes persist:
    /// true.
    /// </summary>
    private const string AppRegistryPath = @"Software\UpdaterLab\LabelCraft";

    private readonly DatabaseSessionService _accountService;
    private readonly MicrosoftStoreService _storeService;

    /// <summary>
    /// Bound to ShapesList and used as the source for every redraw, so each change to it is
    /// followed by a RenderShapes call.
    /// </summary>
    private readonly ObservableCollection<AnnotationShape> _shapes = new();
    /// <summary>
    /// Used for both loading and saving: the output is indented, and null properties are left out
    /// when writing.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Vertices of the polygon being drawn. A non-empty list means a polygon is in progress, and
    /// the mouse-move and key handlers check for that.
    /// </summary>
    private readonly List<WpfPoint> _polygonPoints = new();

    /// <summary>
    /// _image and _imagePath are assigned together in LoadImage. Saving requires both, and
    /// _imagePath is moved to the copied image after a save.
    /// </summary>
    private BitmapImage? _image;
    private string? _imagePath;
    /// <summary>
    /// Target of a plain Save. It stays null until an image or a JSON file has been opened.
    /// </summary>
    private string? _jsonPath;

    private AnnotationShapeType _drawingTool = AnnotationShapeType.Rectangle;
    /// <summary>
    /// Drag state for rectangles and circles: _dragStart is set on left-button down and cleared on
    /// left-button up.
    /// </summary>
    private WpfPoint? _dragStart;
    /// <summary>
    /// Dashed preview shape that lives on OverlayCanvas during a drag. Any RenderShapes call
    /// removes it from the canvas.
    /// </summary>
    private Shape? _dragPreview;
    /// <summary>
    /// Last pointer position. It is appended to the polygon preview so the open edge follows the
    /// mouse.
    /// </summary>
    private WpfPoint? _polygonCursor;
    /// <summary>
    /// Holds the full path set by TrySetOutputDirectory, or stays empty when no candidate folder
    /// passed the write probe.
    /// </summary>
    private string _imageOutputDirectory = "";
    private string _jsonOutputDirectory = "";

    /// <summary>
    /// InitializeComponent must run before the other steps, because FitToWorkArea, the folder setup
    /// and the license summary all touch XAML elements. The summary first shows cached state, then
    /// the Loaded handler refreshes it and checks the license.
    /// </summary>
    public MainWindow(DatabaseSessionService accountService, MicrosoftStoreService storeService)
    {
        _accountService = accountService;
        _storeService = storeService;

        InitializeComponent();
        Title = "LabelCraft " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        FitToWorkArea();
        InitializeOutputDirectories();
        ShapesList.ItemsSource = _shapes;
        UpdateLicenseSummary();
        Loaded += async (_, _) =>
        {
            // Awaited after the window is shown. If either flag is false, the service's message is
            // shown, or a default text when that message is empty, and the window closes without
            // updating the summary.
            var licenseResult = await _accountService.RefreshLicenseAsync();
            if (!licenseResult.Authenticated || !licenseResult.LicenseActive)
            {
                MessageBox.Show(
                    licenseResult.Message.Length > 0
                        ? licenseResult.Message
                        : "로그인 또는 활성 라이선스를 확인할 수 없습니다. 다시 로그인해 주세요.",
                    "LabelCraft 라이선스 확인",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Close();
                return;
            }

            UpdateLicenseSummary();
        };
    }

    /// <summary>
    /// Keeps the window inside the desktop work area with a 16-pixel margin. For example, with a
    /// 1040-pixel-high work area and a 1100-pixel window, availableHeight is 1024 and the height
    /// becomes 1024. Math.Max keeps the limits at 1 or more on a tiny work area.
    /// </summary>
    private void FitToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        var availableHeight = Math.Max(1.0, workArea.Height - 16.0);
        var availableWidth = Math.Max(1.0, workArea.Width - 16.0);

        // The minimums are lowered first so they can never exceed the reduced Height, Width or the
        // new maximums.
        MinHeight = Math.Min(MinHeight, availableHeight);
        MinWidth = Math.Min(MinWidth, availableWidth);
        MaxHeight = workArea.Height;
        MaxWidth = workArea.Width;
        Height = Math.Min(Height, availableHeight);
        Width = Math.Min(Width, availableWidth);
    }

    /// <summary>
    /// The dialog is modal. The license is refreshed and the summary redrawn after it closes,
    /// whatever happened inside it.
    /// </summary>
    private async void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        new LicenseWindow(_accountService, _storeService) { Owner = this }.ShowDialog();
        await _accountService.RefreshLicenseAsync();
        UpdateLicenseSummary();
    }

    /// <summary>
    /// Label given to each new shape: the trimmed text box content, or "object" when the box is
    /// blank or only whitespace.
    /// </summary>
    private string CurrentLabel => string.IsNullOrWhiteSpace(LabelTextBox.Text)
        ? "object"
        : LabelTextBox.Text.Trim();

    /// <summary>
    /// Each folder is chosen in this order: its own registry value, then a subfolder of the
    /// OutputRoot value, then a folder next to the executable. If the first choice fails the write
    /// probe, a folder under per-user local application data is tried. For example, with only
    /// OutputRoot = D:\out stored, the folders become D:\out\image and D:\out\json. None of these
    /// choices is written back.
    /// </summary>
    private void InitializeOutputDirectories()
    {
        string? imageDirectory = null;
        string? jsonDirectory = null;
        string? legacyRootDirectory = null;

        using (var key = Registry.CurrentUser.OpenSubKey(AppRegistryPath))
        {
            // The as-string cast gives null for a missing key or a non-string value, so those
            // cases fall through to the next choice.
            imageDirectory = key?.GetValue("OutputImageDirectory") as string;
            jsonDirectory = key?.GetValue("OutputJsonDirectory") as string;
            legacyRootDirectory = key?.GetValue("OutputRoot") as string;
        }

        var preferredImageDirectory = Path.Combine(AppContext.BaseDirectory, "image");
        var preferredJsonDirectory = Path.Combine(AppContext.BaseDirectory, "json");
        if (!string.IsNullOrWhiteSpace(legacyRootDirectory))
        {
            // The ??= operator fills only values not set explicitly, so a specific directory value
            // wins over the legacy root.
            imageDirectory ??= Path.Combine(legacyRootDirectory, "image");
            jsonDirectory ??= Path.Combine(legacyRootDirectory, "json");
        }

        var fallbackRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UpdaterLab",
            "LabelCraft");

        // Because || short-circuits, the fallback folder is tried only when the first candidate
        // fails.
        var imageReady = TrySetOutputDirectory(imageDirectory ?? preferredImageDirectory, persist: false, isImageDirectory: true)
            || TrySetOutputDirectory(Path.Combine(fallbackRoot, "image"), persist: false, isImageDirectory: true);
        var jsonReady = TrySetOutputDirectory(jsonDirectory ?? preferredJsonDirectory, persist: false, isImageDirectory: false)
            || TrySetOutputDirectory(Path.Combine(fallbackRoot, "json"), persist: false, isImageDirectory: false);
        // A failed folder leaves its field empty, so the user is asked to pick both folders
        // manually.
        if (!imageReady || !jsonReady)
        {
            SetStatus("기본 저장 폴더를 만들 수 없습니다. 이미지와 JSON 저장 폴더를 직접 선택해 주세요.");
        }
    }

    /// <summary>
    /// Returns true only after the folder exists and a test file was written and deleted. The
    /// field, the text box, the tooltip and, when persist is set, the registry are updated only on
    /// that path. The three filtered exception types become false; any other exception propagates
    /// to the caller.
    /// </summary>
    private bool TrySetOutputDirectory(string directory, bool persist, bool isImageDirectory)
    {
        try
        {
            // GetFullPath throws ArgumentException for an empty or invalid path, which the filter
            // turns into false. Trimming the separator makes "C:\data\json\" and "C:\data\json"
            // the same stored value.
            var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            Directory.CreateDirectory(fullPath);

            // The random name avoids colliding with existing files. Writing a real file checks
            // write permission, which CreateDirectory alone does not prove for a folder that
            // already exists.
            var probePath = Path.Combine(fullPath, $".labelcraft-write-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probePath, "ok");
            File.Delete(probePath);

            if (isImageDirectory)
            {
                _imageOutputDirectory = fullPath;
                ImageOutputFolderTextBox.Text = fullPath;
                ImageOutputFolderTextBox.ToolTip = fullPath;
            }
            else
            {
                _jsonOutputDirectory = fullPath;
                JsonOutputFolderTextBox.Text = fullPath;
                JsonOutputFolderTextBox.ToolTip = fullPath;
            }

            if (persist)
            {
                using var key = Registry.CurrentUser.CreateSubKey(AppRegistryPath, writable: true);
                key.SetValue(
                    isImageDirectory ? "OutputImageDirectory" : "OutputJsonDirectory",
                    fullPath,
                    RegistryValueKind.String);
            }

            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or ArgumentException)
        {
            return false;
        }
    }

    private void SelectImageOutputFolder_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the current folder while it still exists, otherwise next to the
        // executable.
        var dialog = new OpenFolderDialog
        {
            Title = "LabelCraft 이미지를 저장할 폴더를 선택하세요.",
            InitialDirectory = Directory.Exists(_imageOutputDirectory) ? _imageOutputDirectory : AppContext.BaseDirectory,
            Multiselect = false,
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The chosen folder goes through the same probe and is persisted. On failure the previous
        // folder stays in use.
        if (!TrySetOutputDirectory(dialog.FolderName, persist: true, isImageDirectory: true))
        {
            SetStatus("선택한 이미지 폴더에 저장할 수 없습니다.");
            return;
        }

        SetStatus("이미지 저장 폴더를 변경했습니다.");
    }

    private void SelectJsonOutputFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "LabelCraft JSON을 저장할 폴더를 선택하세요.",
            InitialDirectory = Directory.Exists(_jsonOutputDirectory) ? _jsonOutputDirectory : AppContext.BaseDirectory,
            Multiselect = false,
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        if (!TrySetOutputDirectory(dialog.FolderName, persist: true, isImageDirectory: false))
        {
            SetStatus("선택한 JSON 폴더에 저장할 수 없습니다.");
            return;
        }

        // Re-points the default save target of the open image to the new folder, replacing any
        // path chosen earlier through Save As.
        if (_imagePath != null)
        {
            var baseName = Path.GetFileNameWithoutExtension(_imagePath);
            _jsonPath = DefaultJsonPath(baseName);
        }

        SetStatus("JSON 저장 폴더를 변경했습니다.");
    }

    private void OpenImageOutputFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenOutputFolder(_imageOutputDirectory);
    }

    private void OpenJsonOutputFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenOutputFolder(_jsonOutputDirectory);
    }

    /// <summary>
    /// Creating the folder first means Explorer opens it even if it was deleted in the meantime.
    /// Failures to create or launch are reported in the status bar.
    /// </summary>
    private void OpenOutputFolder(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo("explorer.exe", directory) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException or IOException)
        {
            SetStatus("폴더를 열 수 없습니다: " + ex.Message);
        }
    }

    /// <summary>
    /// Every JSON path is built here, so JSON files land in the current JSON output folder under
    /// the base name. For example, image photo.jpg gives &lt;json folder&gt;\photo.json.
    /// </summary>
    private string DefaultJsonPath(string baseName) =>
        Path.Combine(_jsonOutputDirectory, baseName + ".json");

    private void OpenImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Image files|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|All files|*.*",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Cancels before loading so a half-drawn polygon or drag does not carry over onto the new
        // image.
        CancelCurrentDrawing();
        try
        {
            // LoadImage assigns its fields only after decoding succeeds, so a failed open keeps
            // the previous image and shapes.
            LoadImage(dialog.FileName, clearShapes: true);
        }
        catch (Exception ex)
        {
            SetStatus("이미지 열기 실패: " + ex.Message);
            return;
        }

        // Set only after a successful load, so a failed open keeps the previous save target.
        _jsonPath = DefaultJsonPath(Path.GetFileNameWithoutExtension(dialog.FileName));
        SetStatus("이미지를 불러왔습니다. 그리기 도구를 선택하세요.");
    }

    private void OpenJson_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "LabelMe JSON|*.json|All files|*.*",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Reads the whole file and deserializes it with the same options used for saving.
            var document = JsonSerializer.Deserialize<LabelMeDocument>(
                File.ReadAllText(dialog.FileName),
                _jsonOptions);

            if (document == null)
            {
                SetStatus("JSON 파일을 읽지 못했습니다.");
                return;
            }

            // A relative image path inside the JSON is resolved against the JSON file's folder.
            var resolvedImagePath = ResolveImagePath(dialog.FileName, document.ImagePath);
            if (!string.IsNullOrWhiteSpace(resolvedImagePath) && File.Exists(resolvedImagePath))
            {
                // JSON already carries its image, so replace both together.
                LoadImage(resolvedImagePath, clearShapes: true);
            }
            else if (_image == null)
            {
                // A label-only JSON can still be checked once its image has been chosen separately.
                SetStatus("JSON의 이미지 파일을 찾지 못했습니다. 먼저 이미지를 열어 주세요.");
                return;
            }
            else
            {
                // Third case: the current image stays and its shapes are replaced by the imported
                // labels.
                _shapes.Clear();
            }

            // Runs after LoadImage so the drawing state is reset against the image that is now
            // shown.
            CancelCurrentDrawing();
            var skippedShapeCount = 0;
            foreach (var labelMeShape in document.Shapes)
            {
                // Shapes that FromLabelMeShape cannot convert come back as null and are counted
                // for the status message instead of aborting the import.
                var shape = AnnotationShape.FromLabelMeShape(labelMeShape);
                if (shape == null)
                {
                    skippedShapeCount++;
                    continue;
                }

                _shapes.Add(shape);
            }

            // The save target is not the opened file but a file of the same name in the JSON
            // output folder. For example, opening D:\in\a.json with output folder C:\out gives
            // C:\out\a.json.
            _jsonPath = DefaultJsonPath(Path.GetFileNameWithoutExtension(dialog.FileName));
            RenderShapes();
            SetStatus($"레이블 {_shapes.Count}개를 불러왔습니다." +
                (skippedShapeCount > 0 ? $" 지원하지 않는 도형 {skippedShapeCount}개는 건너뛰었습니다." : ""));
        }
        catch (Exception ex)
        {
            SetStatus("JSON 열기 실패: " + ex.Message);
        }
    }

    private void SaveJson_Click(object sender, RoutedEventArgs e)
    {
        if (_image == null || _imagePath == null)
        {
            SetStatus("저장하려면 먼저 이미지를 열어 주세요.");
            return;
        }

        // Covers a save before any default path was set, naming the JSON after the image.
        if (_jsonPath == null)
        {
            _jsonPath = DefaultJsonPath(Path.GetFileNameWithoutExtension(_imagePath));
        }

        SaveJson(_jsonPath);
    }

    /// <summary>
    /// Only the file name typed in the dialog is kept. DefaultJsonPath puts it in the JSON output
    /// folder, so picking D:\x\b.json saves to &lt;json folder&gt;\b.json.
    /// </summary>
    private void SaveAsJson_Click(object sender, RoutedEventArgs e)
    {
        if (_image == null)
        {
            SetStatus("저장하려면 먼저 이미지를 열어 주세요.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "저장할 JSON 파일 이름을 입력하세요.",
            Filter = "LabelMe JSON|*.json",
            InitialDirectory = _jsonOutputDirectory,
            FileName = Path.GetFileNameWithoutExtension(_imagePath) + ".json",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var baseName = Path.GetFileNameWithoutExtension(dialog.FileName);
        SaveJson(DefaultJsonPath(baseName));
    }

    private void DeleteShapeButton_Click(object sender, RoutedEventArgs e)
    {
        // Marks the routed Click as handled so ancestor elements of the list row do not also react
        // to it.
        e.Handled = true;
        // The shape comes from the button's DataContext, which is the list row it sits in.
        if (sender is not WpfButton { DataContext: AnnotationShape shape })
        {
            return;
        }

        _shapes.Remove(shape);
        RenderShapes();
        SetStatus($"'{shape.Label}' 레이블을 삭제했습니다.");
    }

    /// <summary>
    /// Puts a new AnnotationShape with the same type and points at the same index. The collection
    /// then raises a replace notification and the list refreshes. Selection is set again because
    /// the selected instance was swapped out.
    /// </summary>
    private void UpdateSelectedLabel_Click(object sender, RoutedEventArgs e)
    {
        if (ShapesList.SelectedItem is not AnnotationShape selectedShape)
        {
            SetStatus("먼저 수정할 레이블을 목록에서 선택하세요.");
            return;
        }

        var updatedLabel = LabelTextBox.Text.Trim();
        if (updatedLabel.Length == 0)
        {
            SetStatus("변경할 라벨 내용을 입력하세요.");
            LabelTextBox.Focus();
            return;
        }

        var index = _shapes.IndexOf(selectedShape);
        var updatedShape = new AnnotationShape(updatedLabel, selectedShape.ShapeType, selectedShape.Points);
        _shapes[index] = updatedShape;
        ShapesList.SelectedItem = updatedShape;
        RenderShapes();
        // selectedShape is the old instance, so the message shows the previous label next to the
        // new one.
        SetStatus($"라벨명을 '{selectedShape.Label}'에서 '{updatedLabel}'(으)로 변경했습니다.");
    }

    private void DrawingTool_Click(object sender, RoutedEventArgs e)
    {
        // The tool comes from the RadioButton Tag parsed as an AnnotationShapeType name. A missing
        // or unparsable tag leaves the current tool unchanged.
        if (sender is not System.Windows.Controls.RadioButton { Tag: string tool } ||
            !Enum.TryParse(tool, out AnnotationShapeType shapeType))
        {
            return;
        }

        // Switching tools drops any unfinished drag or polygon.
        CancelCurrentDrawing();
        _drawingTool = shapeType;
        ToolHelpText.Text = shapeType switch
        {
            AnnotationShapeType.Rectangle => "드래그해서 사각형을 그립니다.",
            AnnotationShapeType.Circle => "중심에서 바깥쪽으로 드래그해서 원을 그립니다.",
            AnnotationShapeType.Polygon => "꼭짓점을 클릭하고 더블클릭 또는 Enter로 완성합니다. (Esc 취소)",
            AnnotationShapeType.Point => "표시할 위치를 클릭합니다.",
            _ => "",
        };
    }

    /// <summary>
    /// Behaviour depends on the tool. A point shape is added at once. A polygon click adds a
    /// vertex, and a double-click also completes the polygon. A rectangle or circle starts a drag
    /// that ends in ImageHost_MouseLeftButtonUp.
    /// </summary>
    private void ImageHost_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_image == null)
        {
            return;
        }

        // Clamps the position into the image's pixel range, so shapes never extend past the image.
        // For example, (-5, 300) on a 640×480 image becomes (0, 300).
        var position = ClampToImage(e.GetPosition(ImageHost));

        if (_drawingTool == AnnotationShapeType.Point)
        {
            AddShape(new AnnotationShape(CurrentLabel, AnnotationShapeType.Point, [position]));
            return;
        }

        if (_drawingTool == AnnotationShapeType.Polygon)
        {
            // A double-click arrives as a ClickCount 1 press and then a ClickCount 2 press at
            // nearly the same spot. The distinct check drops the second vertex if it lies within 2
            // pixels of the first, before the polygon is completed.
            AddPolygonPointIfDistinct(position);

            if (e.ClickCount >= 2)
            {
                CompletePolygon();
                return;
            }

            _polygonCursor = position;
            RenderShapes();
            SetStatus($"다각형 꼭짓점 {_polygonPoints.Count}개 — 더블클릭 또는 Enter로 완성하세요.");
            return;
        }

        _dragStart = position;
        // Capture keeps MouseMove and MouseLeftButtonUp arriving while the pointer is outside
        // ImageHost.
        ImageHost.CaptureMouse();
        _dragPreview = _drawingTool == AnnotationShapeType.Rectangle
            ? CreateRectangle(preview: true)
            : CreateEllipse(preview: true);
        OverlayCanvas.Children.Add(_dragPreview);
    }

    private void ImageHost_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_image == null)
        {
            return;
        }

        var position = ClampToImage(e.GetPosition(ImageHost));
        // An unfinished polygon takes precedence: the whole overlay is redrawn on each move so the
        // preview edge follows the cursor.
        if (_polygonPoints.Count > 0)
        {
            _polygonCursor = position;
            RenderShapes();
            return;
        }

        if (_dragStart == null || _dragPreview == null)
        {
            return;
        }

        if (_drawingTool == AnnotationShapeType.Rectangle)
        {
            // Normalize lets the user drag from any corner toward any direction.
            SetBounds(_dragPreview, Normalize(_dragStart.Value, position));
        }
        else
        {
            // For a circle, the drag start is the center and the current position is a point on
            // the edge.
            SetCircleGeometry(_dragPreview, _dragStart.Value, position);
        }
    }

    private void ImageHost_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Ends only drags begun by this window. Point and polygon clicks never set _dragStart.
        if (_dragStart == null || _image == null)
        {
            return;
        }

        var start = _dragStart.Value;
        var end = ClampToImage(e.GetPosition(ImageHost));
        _dragStart = null;
        ImageHost.ReleaseMouseCapture();
        // The preview element is dropped here. It leaves the canvas with the RenderShapes call in
        // AddShape or in the too-small branches below.
        _dragPreview = null;

        if (_drawingTool == AnnotationShapeType.Rectangle)
        {
            var rect = Normalize(start, end);
            // A rectangle under 4 pixels in either dimension is discarded, such as a 10×3 drag. A
            // kept rectangle is stored as its top-left and bottom-right corners.
            if (rect.Width < 4 || rect.Height < 4)
            {
                RenderShapes();
                SetStatus("사각형이 너무 작아 추가하지 않았습니다.");
                return;
            }

            AddShape(new AnnotationShape(CurrentLabel, AnnotationShapeType.Rectangle, [
                new WpfPoint(rect.Left, rect.Top),
                new WpfPoint(rect.Right, rect.Bottom),
            ]));
            return;
        }

        // A circle whose radius is under 3 pixels is discarded. A kept circle is stored as its
        // center and edge points.
        if ((end - start).Length < 3)
        {
            RenderShapes();
            SetStatus("원이 너무 작아 추가하지 않았습니다.");
            return;
        }

        AddShape(new AnnotationShape(CurrentLabel, AnnotationShapeType.Circle, [start, end]));
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter and Escape are handled only while a polygon is in progress; otherwise they pass
        // through unhandled.
        if (_polygonPoints.Count == 0)
        {
            return;
        }

        if (e.Key == System.Windows.Input.Key.Enter)
        {
            CompletePolygon();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            CancelCurrentDrawing();
            SetStatus("다각형 그리기를 취소했습니다.");
            e.Handled = true;
        }
    }

    private void ShapesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Copies the selected label into the text box for editing, then redraws so the selection
        // is highlighted.
        if (ShapesList.SelectedItem is AnnotationShape selectedShape)
        {
            LabelTextBox.Text = selectedShape.Label;
        }

        RenderShapes();
    }

    private void ShapesList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ShapesList.SelectedItem is not AnnotationShape)
        {
            return;
        }

        // Prepares the text box for editing the label. The rename is applied only through
        // UpdateSelectedLabel_Click.
        LabelTextBox.Focus();
        LabelTextBox.SelectAll();
        SetStatus("라벨 내용을 수정한 뒤 '선택 라벨명 변경'을 누르세요.");
    }

    private void LabelTextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        LabelTextBox.SelectAll();
    }

    private void AddPolygonPointIfDistinct(WpfPoint point)
    {
        // Rejects a vertex closer than 2 pixels to the previous one. Only the last vertex is
        // compared, not all earlier ones.
        if (_polygonPoints.Count == 0 || (_polygonPoints[^1] - point).Length >= 2)
        {
            _polygonPoints.Add(point);
        }
    }

    private void CompletePolygon()
    {
        // With fewer than 3 vertices the points are kept, so the user can keep clicking.
        if (_polygonPoints.Count < 3)
        {
            SetStatus("다각형에는 3개 이상의 서로 다른 꼭짓점이 필요합니다.");
            RenderShapes();
            return;
        }

        var shape = new AnnotationShape(CurrentLabel, AnnotationShapeType.Polygon, _polygonPoints);
        _polygonPoints.Clear();
        _polygonCursor = null;
        AddShape(shape);
    }

    /// <summary>
    /// Selecting the new shape makes it the highlighted one in the redraw that follows.
    /// </summary>
    private void AddShape(AnnotationShape shape)
    {
        _shapes.Add(shape);
        ShapesList.SelectedItem = shape;
        RenderShapes();
        SetStatus($"'{shape.Label}' {ShapeTypeName(shape.ShapeType)} 레이블을 추가했습니다.");
    }

    /// <summary>
    /// Resets all in-progress drag and polygon state. It releases mouse capture only while
    /// ImageHost holds it, then redraws so any preview disappears.
    /// </summary>
    private void CancelCurrentDrawing()
    {
        _dragStart = null;
        _dragPreview = null;
        _polygonPoints.Clear();
        _polygonCursor = null;

        if (ImageHost.IsMouseCaptured)
        {
            ImageHost.ReleaseMouseCapture();
        }

        RenderShapes();
    }

    /// <summary>
    /// OnLoad caching decodes the whole file during EndInit, so the file is not held open
    /// afterwards and SaveJson can copy it. Freeze makes the bitmap immutable. The image, host and
    /// overlay are all sized to the pixel dimensions, so canvas coordinates equal image pixel
    /// coordinates; ClampToImage and the saved points rely on this.
    /// </summary>
    private void LoadImage(string path, bool clearShapes)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();

        _image = bitmap;
        _imagePath = path;

        MainImage.Source = bitmap;
        MainImage.Width = bitmap.PixelWidth;
        MainImage.Height = bitmap.PixelHeight;
        ImageHost.Width = bitmap.PixelWidth;
        ImageHost.Height = bitmap.PixelHeight;
        OverlayCanvas.Width = bitmap.PixelWidth;
        OverlayCanvas.Height = bitmap.PixelHeight;

        if (clearShapes)
        {
            _shapes.Clear();
        }

        ImageInfoText.Text = $"{Path.GetFileName(path)}  {bitmap.PixelWidth} × {bitmap.PixelHeight}";
        RenderShapes();
    }

    /// <summary>
    /// Copies the source image into the image output folder unless it already lies there, using a
    /// case-insensitive full-path comparison, and overwrites any file of the same name. It then
    /// writes JSON whose image path is relative to the JSON file's folder and uses forward slashes.
    /// </summary>
    private void SaveJson(string path)
    {
        if (_image == null || _imagePath == null)
        {
            SetStatus("저장하려면 먼저 이미지를 열어 주세요.");
            return;
        }

        try
        {
            Directory.CreateDirectory(_imageOutputDirectory);
            Directory.CreateDirectory(_jsonOutputDirectory);

            var imageFileName = Path.GetFileName(_imagePath);
            var outputImagePath = Path.Combine(_imageOutputDirectory, imageFileName);
            if (!string.Equals(Path.GetFullPath(_imagePath), Path.GetFullPath(outputImagePath), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(_imagePath, outputImagePath, overwrite: true);
            }

            var jsonDirectory = Path.GetDirectoryName(path) ?? _jsonOutputDirectory;
            Directory.CreateDirectory(jsonDirectory);
            // For example, image folder C:\out\image and JSON file C:\out\json\a.json give
            // "../image/a.jpg".
            var relativeImagePath = Path.GetRelativePath(jsonDirectory, outputImagePath).Replace(Path.DirectorySeparatorChar, '/');

            var document = new LabelMeDocument
            {
                ImagePath = relativeImagePath,
                ImageHeight = _image.PixelHeight,
                ImageWidth = _image.PixelWidth,
                Shapes = _shapes.Select(shape => shape.ToLabelMeShape()).ToList(),
            };

            File.WriteAllText(path, JsonSerializer.Serialize(document, _jsonOptions));
            // After a save, _imagePath points to the copy, so later saves compare equal and skip
            // the copy.
            _imagePath = outputImagePath;
            _jsonPath = path;
            SetStatus($"저장 완료 · 레이블 {_shapes.Count}개\n이미지: {outputImagePath}\nJSON: {path}");
        }
        catch (Exception ex)
        {
            SetStatus("저장 실패: " + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the overlay from scratch: each shape in collection order with its label, then,
    /// while a polygon is in progress, a dashed preview ending at the cursor and a marker on each
    /// vertex. Clearing the children also removes any drag preview, which is why drag moves resize
    /// the preview without calling this method.
    /// </summary>
    private void RenderShapes()
    {
        OverlayCanvas.Children.Clear();

        foreach (var shape in _shapes)
        {
            var isSelected = ReferenceEquals(shape, ShapesList.SelectedItem);
            OverlayCanvas.Children.Add(CreateRenderedShape(shape, isSelected));
            AddLabel(shape, isSelected);
        }

        if (_polygonPoints.Count == 0)
        {
            return;
        }

        // The preview is an open Polyline, and its Fill shades the area the polygon would enclose.
        var polygonPreview = new PointCollection(_polygonPoints);
        if (_polygonCursor != null)
        {
            polygonPreview.Add(_polygonCursor.Value);
        }

        OverlayCanvas.Children.Add(new Polyline
        {
            Points = polygonPreview,
            Stroke = Brushes.DeepSkyBlue,
            StrokeThickness = 2,
            StrokeDashArray = [4, 3],
            Fill = new SolidColorBrush(WpfColor.FromArgb(25, 0, 191, 255)),
        });

        foreach (var point in _polygonPoints)
        {
            OverlayCanvas.Children.Add(CreatePointMarker(point, Brushes.DeepSkyBlue, size: 7));
        }
    }

    /// <summary>
    /// Rectangles and circles are positioned from shape.Bounds, and polygons use their points
    /// directly. Any other type is drawn as a marker at its first point. The stroke and fill
    /// computed here are used only by the polygon and marker branches.
    /// </summary>
    private Shape CreateRenderedShape(AnnotationShape shape, bool selected)
    {
        var stroke = selected ? Brushes.DeepSkyBlue : Brushes.LimeGreen;
        var fill = new SolidColorBrush(selected
            ? WpfColor.FromArgb(45, 36, 116, 229)
            : WpfColor.FromArgb(30, 50, 205, 50));

        if (shape.ShapeType == AnnotationShapeType.Rectangle)
        {
            var rectangle = CreateRectangle(preview: false, selected: selected);
            SetBounds(rectangle, shape.Bounds);
            return rectangle;
        }

        if (shape.ShapeType == AnnotationShapeType.Circle)
        {
            var ellipse = CreateEllipse(preview: false, selected: selected);
            SetBounds(ellipse, shape.Bounds);
            return ellipse;
        }

        if (shape.ShapeType == AnnotationShapeType.Polygon)
        {
            return new Polygon
            {
                Points = new PointCollection(shape.Points),
                Stroke = stroke,
                StrokeThickness = selected ? 3 : 2,
                Fill = fill,
            };
        }

        return CreatePointMarker(shape.Points[0], stroke, selected ? 12 : 10);
    }

    private void AddLabel(AnnotationShape shape, bool selected)
    {
        var bounds = shape.Bounds;
        // A point's label sits at the point itself; other shapes anchor at the top-left of their
        // bounds.
        var anchor = shape.ShapeType == AnnotationShapeType.Point
            ? shape.Points[0]
            : new WpfPoint(bounds.Left, bounds.Top);

        var label = new System.Windows.Controls.Border
        {
            Background = selected
                ? new SolidColorBrush(WpfColor.FromRgb(36, 116, 229))
                : new SolidColorBrush(WpfColor.FromRgb(17, 24, 39)),
            Padding = new Thickness(6, 2, 6, 2),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = shape.Label,
                Foreground = Brushes.White,
                FontSize = 12,
            },
        };

        // The label is placed 22 pixels above the anchor and clamped to 0, so shapes touching the
        // top or left edge keep a visible label.
        System.Windows.Controls.Canvas.SetLeft(label, Math.Max(0, anchor.X));
        System.Windows.Controls.Canvas.SetTop(label, Math.Max(0, anchor.Y - 22));
        OverlayCanvas.Children.Add(label);
    }

    /// <summary>
    /// A preview is dashed and blue, a selected shape is blue with a thicker stroke, and anything
    /// else is green.
    /// </summary>
    private static WpfRectangle CreateRectangle(bool preview, bool selected = false) => new()
    {
        Stroke = preview || selected ? Brushes.DeepSkyBlue : Brushes.LimeGreen,
        StrokeThickness = selected ? 3 : 2,
        StrokeDashArray = preview ? [4, 3] : null,
        Fill = new SolidColorBrush(selected
            ? WpfColor.FromArgb(45, 36, 116, 229)
            : WpfColor.FromArgb(30, 50, 205, 50)),
    };

    private static Ellipse CreateEllipse(bool preview, bool selected = false) => new()
    {
        Stroke = preview || selected ? Brushes.DeepSkyBlue : Brushes.LimeGreen,
        StrokeThickness = selected ? 3 : 2,
        StrokeDashArray = preview ? [4, 3] : null,
        Fill = new SolidColorBrush(selected
            ? WpfColor.FromArgb(45, 36, 116, 229)
            : WpfColor.FromArgb(30, 50, 205, 50)),
    };

    /// <summary>
    /// Centers the marker on the point by offsetting it half its size up and left.
    /// </summary>
    private static Ellipse CreatePointMarker(WpfPoint point, Brush stroke, double size)
    {
        var ellipse = new Ellipse
        {
            Width = size,
            Height = size,
            Stroke = stroke,
            StrokeThickness = 2,
            Fill = new SolidColorBrush(WpfColor.FromArgb(150, 255, 255, 255)),
        };
        System.Windows.Controls.Canvas.SetLeft(ellipse, point.X - size / 2);
        System.Windows.Controls.Canvas.SetTop(ellipse, point.Y - size / 2);
        return ellipse;
    }

    /// <summary>
    /// Sets the bounding square of a circle from its center and radius. For example, center
    /// (100,100) and edge (103,104) give radius 5 and Rect(95,95,10,10).
    /// </summary>
    private static void SetCircleGeometry(Shape shape, WpfPoint center, WpfPoint edge)
    {
        var radius = (edge - center).Length;
        SetBounds(shape, new Rect(center.X - radius, center.Y - radius, radius * 2, radius * 2));
    }

    private static void SetBounds(Shape shape, Rect bounds)
    {
        System.Windows.Controls.Canvas.SetLeft(shape, bounds.X);
        System.Windows.Controls.Canvas.SetTop(shape, bounds.Y);
        shape.Width = bounds.Width;
        shape.Height = bounds.Height;
    }

    /// <summary>
    /// Without an image the point is returned unchanged. Points may equal the pixel width or
    /// height, which are the image's far edges.
    /// </summary>
    private WpfPoint ClampToImage(WpfPoint point)
    {
        if (_image == null)
        {
            return point;
        }

        return new WpfPoint(
            Math.Clamp(point.X, 0, _image.PixelWidth),
            Math.Clamp(point.Y, 0, _image.PixelHeight));
    }

    /// <summary>
    /// Orders two corners into a rectangle. For example, (50,20) and (10,60) give
    /// Rect(10,20,40,40).
    /// </summary>
    private static Rect Normalize(WpfPoint a, WpfPoint b) => new(
        Math.Min(a.X, b.X),
        Math.Min(a.Y, b.Y),
        Math.Abs(a.X - b.X),
        Math.Abs(a.Y - b.Y));

    private static string ShapeTypeName(AnnotationShapeType type) => type switch
    {
        AnnotationShapeType.Rectangle => "사각형",
        AnnotationShapeType.Circle => "원",
        AnnotationShapeType.Polygon => "다각형",
        AnnotationShapeType.Point => "점",
        _ => "도형",
    };

    /// <summary>
    /// A blank path gives null, and a rooted path is returned as-is. A relative path is joined to
    /// the JSON folder, so "../image/a.jpg" beside C:\out\json\a.json becomes
    /// C:\out\json\../image/a.jpg, which the File.Exists check resolves.
    /// </summary>
    private static string? ResolveImagePath(string jsonPath, string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        if (Path.IsPathRooted(imagePath))
        {
            return imagePath;
        }

        return Path.Combine(Path.GetDirectoryName(jsonPath) ?? "", imagePath);
    }

    private void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    /// <summary>
    /// Reads only the service's cached properties and never refreshes them, so callers refresh
    /// first when they need current data. The period shows start and end dates, or only the expiry,
    /// or a fallback text when neither is known.
    /// </summary>
    private void UpdateLicenseSummary()
    {
        if (!_accountService.IsAuthenticated)
        {
            AccountSummaryText.Text = "로그인 계정: 로그인되지 않음";
            LicenseSummaryText.Text = "라이선스: 확인되지 않음\n사용기간: 다시 로그인해 주세요.";
            return;
        }

        AccountSummaryText.Text = $"로그인 계정: {_accountService.UserId}";
        var startsAt = _accountService.LicenseStartsAt?.ToLocalTime();
        var expiresAt = _accountService.LicenseExpiresAt?.ToLocalTime();
        var licenseName = string.IsNullOrWhiteSpace(_accountService.LicenseName)
            ? (_accountService.HasActiveLicense ? "상세 정보 확인 중" : "활성 라이선스 없음")
            : _accountService.LicenseName!;
        // Treats a period longer than 13 days and at most 15 days as a trial, so 14 days matches
        // and 16 days does not.
        var isTrialLicense = startsAt is { } trialStart
            && expiresAt is { } trialExpiry
            && (trialExpiry - trialStart).TotalDays is > 13 and <= 15;

        if (licenseName.Contains("Trial", StringComparison.OrdinalIgnoreCase) || isTrialLicense)
        {
            licenseName = "임시 사용 라이선스 (14일 무료체험)";
        }

        // Remaining days count calendar dates in local time, rounded up and floored at 0. An
        // expiry three days after today shows 3, and a past expiry shows 0.
        var periodText = startsAt is { } start && expiresAt is { } end
            ? $"{start:yyyy-MM-dd} ~ {end:yyyy-MM-dd} · 남은 기간 {Math.Max(0, (int)Math.Ceiling((end.Date - DateTime.Now.Date).TotalDays))}일"
            : expiresAt is { } expiry
                ? $"{expiry:yyyy-MM-dd}까지 · 남은 기간 {Math.Max(0, (int)Math.Ceiling((expiry.Date - DateTime.Now.Date).TotalDays))}일"
                : "사용기간 정보를 확인할 수 없음";

        LicenseSummaryText.Text = $"라이선스: {licenseName}\n사용기간: {periodText}";
    }
}
