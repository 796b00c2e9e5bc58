/*
 * Holds the field state of the home window's partial class: preview buffers and bitmaps, plus
 * state for editing, blur boxes, overlay dragging, drawing, the guest view and window placement.
 * Live footage uses fixed-size NV12 and BGRA byte arrays allocated once with the window and reused
 * for every frame.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Mac;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI.ViewManagement;

namespace GenieTake.App;

/// <summary>
/// The home window with the live preview.
///
/// <para>FOOTAGE: frames arrive as raw NV12 and are converted to BGRA into one reused bitmap.</para>
/// </summary>
public sealed partial class MainWindow : Window
{
    private Image _editImage;
    private WriteableBitmap _editBitmap;
    /// <summary>
    /// Starts as an empty array rather than null, so its length reads as zero until a picture is
    /// stored.
    /// </summary>
    private byte[] _editPicture = [];
    private int _editPicturePending;
    private MacEditEngine _editEngine;

    /// <summary>
    /// The starting size of 1280 by 800 is above the 900 by 670 minimum declared below.
    /// </summary>
    private const double StartWidth = 1280d;
    private const double StartHeight = 800d;

    private readonly AccessibilitySettings _accessibility = new();
    private readonly UISettings _uiSettings = new();
    private AppearanceSettings _appearance = new();

    private MainViewModel _blurVm;
    private Point? _blurFrom;
    private bool _blurBoxesUpdating;

    private const double CornerReach = 16d;
    private const double MinSide = 16d;

    private MainViewModel _overlayVm;
    /// <summary>
    /// Null until set; otherwise it bundles a point, a pixel rectangle and an int into one value.
    /// </summary>
    private (Point, PixelRect, int)? _overlayDrag;
    private PixelRect _overlayLive;

    private bool _editVolumeDragging;
    private bool _editCentreFocusWired;

    private DispatcherQueueTimer _guestTick;
    private byte[] _shownJpeg;
    private double _fittedAspect;
    private (double, double)? _guestTypingAt;

    private readonly List<(double, double)> _drawPoints = [];
    private bool _drawing;
    private bool _erasing;

    private const int MinWidthDips = 900;
    private const int MinHeightDips = 670;

    /// <summary>
    /// All three bitmaps take PreviewImage.Width and PreviewImage.Height and are created once when
    /// the window is constructed.
    /// </summary>
    private readonly WriteableBitmap _bitmap = new(PreviewImage.Width, PreviewImage.Height);
    private readonly WriteableBitmap _ghostBitmap = new(PreviewImage.Width, PreviewImage.Height);
    private ReadOnlyMemory<byte>? _ghost;
    private readonly WriteableBitmap _liveOverBitmap = new(PreviewImage.Width, PreviewImage.Height);
    /// <summary>
    /// Sized from GenieConstants.FrameBytes for NV12 input and PreviewImage.ByteCount for BGRA
    /// output, so one pair serves the live overlay path and the pair below serves the main preview.
    /// </summary>
    private readonly byte[] _liveNv12 = new byte[GenieConstants.FrameBytes];
    private readonly byte[] _liveBgra = new byte[PreviewImage.ByteCount];
    /// <summary>
    /// Declared volatile so a write on one thread is seen by reads on another without extra
    /// locking.
    /// </summary>
    private volatile bool _liveOver;
    private readonly byte[] _nv12 = new byte[GenieConstants.FrameBytes];
    private readonly byte[] _bgra = new byte[PreviewImage.ByteCount];
    /// <summary>
    /// Created unsignaled, so any wait on it blocks until it is set.
    /// </summary>
    private readonly ManualResetEventSlim _previewVisible = new(false);
    private readonly CancellationTokenSource _stopPreview = new();
    private readonly DispatcherQueueTimer _recordingTimer;
    private IOutputFeedPreview _engine;
    private int _framePending;
    private bool _quitting;

    private readonly OverlappedPresenter _presenter = OverlappedPresenter.Create();
    private DragHandle? _dragHandle;
    private Point _dragOrigin;
    private InkRect? _presentPanel;
    private bool _settingOverlayColor;
}
