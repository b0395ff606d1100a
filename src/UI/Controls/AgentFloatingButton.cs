/*
 * Runs a single borderless 40-pixel window, owned by the Rhino main window, that opens and hides
 * the agent chat window and acts as a stop button while work is running. The static
 * ShowButtonAsync creates or reshows the one instance kept in _instance, but only when the active
 * document has a path and, if a license manager exists, the account token is authenticated.
 * ForceClose disposes that instance and clears the reference, while QuitMelratia only hides it.
 * Position flows into Location, _userPosition and _userHasMoved from ResetPosition, main-window
 * tracking in UpdatePosition, or a Shift-drag; those moves re-anchor a visible chat window above
 * the button. _isWorking, _isStopping and _isHovering together decide which image OnPaint draws
 * and what the stop tooltip says.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Helpers;
using CyreTra.UI.Views;
using CyreTra.UI.Controls.Views;
using CyreTra.Core.Logging;
using CyreTra.Core.Client;
using CyreTra.Core.Connection;

namespace CyreTra.UI.Controls;

public class AgentFloatingButton : Form
{
    // 初始边距
    private const int InitialMarginX = 50;
    private const int InitialMarginY = 50;

    private const int ButtonSize = 40;
    private const int LogoSize = 40;

    // 停止任务提示气泡与圆形停止按钮的间距（像素）
    private const int TooltipGap = 6;
    /// <summary>
    /// The one live button; ShowButtonAsync replaces it when it is null or disposed, and ForceClose
    /// sets it back to null.
    /// </summary>
    private static AgentFloatingButton _instance;
    /// <summary>
    /// Once true, UpdatePosition stops following the main window and pins the button to
    /// _userPosition instead.
    /// </summary>
    private bool _userHasMoved = false;
    private Point? _userPosition;
    private bool _isDragging = false;
    /// <summary>
    /// Cursor point inside the drawable at the moment a Shift-drag began; each mouse move offsets
    /// the window by the distance from this point.
    /// </summary>
    private PointF _mouseOrigin;
    private bool _isWorking = false;
    /// <summary>
    /// Transition flag set by SetStoppingState; it keeps the hover stop image and the "Stopping…"
    /// text showing until SetWorkingState(false) clears it.
    /// </summary>
    private bool _isStopping = false;
    /// <summary>
    /// Owned by StartWorking, which cancels and disposes any previous source before creating a new
    /// one; CancelWork only signals it.
    /// </summary>
    private CancellationTokenSource _workCancellation;
    private AgentChatView _chatWindow;
    private Image _logoImage;
    private Icon _logoIcon;
    private Image _stopImage;
    private Icon _stopIcon;
    private Image _stopHoverImage;
    private Icon _stopHoverIcon;
    private FloatingButtonContextMenu _contextMenu;
    private Drawable _drawable;
    private bool _isHovering = false;
    private StopTaskTooltip _stopTaskTooltip;

    /// <summary>
    /// Returns null when no button exists or the chat window has not been created yet.
    /// </summary>
    internal static AgentChatView ActiveChatWindow => _instance?._chatWindow;

    /// <summary>
    /// Raised on a primary click while working, just before the token is cancelled, so listeners
    /// can start their own stop logic.
    /// </summary>
    public event EventHandler WorkCancelled;

    /// <summary>
    /// Static, so listeners need no instance; raised after drag, resize correction or main-window
    /// tracking changes the location.
    /// </summary>
    public static event EventHandler ButtonMoved;
    
    /// <summary>
    /// Private, so instances come only from ShowButtonAsync. The order matters: InitializeWindow
    /// creates _drawable, which InitializeEvents then hooks, and SubscribeToMainWindowEvents ends
    /// with an UpdatePosition call.
    /// </summary>
    private AgentFloatingButton()
    {
        InitializeWindow();
        InitializeEvents();
        SubscribeToMainWindowEvents();
    }
    
    private void InitializeWindow()
    {
        // If the Rhino main window cannot be read, the exception is swallowed and the button stays
        // unowned.
        try { Owner = Rhino.UI.RhinoEtoApp.MainWindow; } catch { }

        // 与 Chat 窗口一致：非置顶、不进任务栏，Windows/macOS 均贴 Rhino 主窗口（Owner）
        Topmost = false;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.None;
        BackgroundColor = Colors.Transparent;
        
        // macOS：非全屏时仅用透明+圆角避免黑框；展示逻辑不变
        Shown += (s, e) =>
        {
            // Deferring with AsyncInvoke lets the native window finish showing before its
            // transparency is configured.
            Application.Instance.AsyncInvoke(() =>
            {
                MacWindowHelper.ConfigureTransparentNSWindow(this);
            });
        };

        // 固定尺寸
        Size = new Size(ButtonSize, ButtonSize);
    
        // 最小尺寸与按钮一致
        MinimumSize = new Size(ButtonSize, ButtonSize);
        Padding = 0;

        // 禁止用户缩放窗口
        SizeChanged += OnSizeChangedPreventResize;

        _drawable = new Drawable
        {
            Size = new Size(ButtonSize, ButtonSize)
        };

        _drawable.Paint += OnPaint;
        Content = _drawable;
    }
    
    /// <summary>
    /// Silently returns, with nothing shown, for an unsaved or missing document or a failed token
    /// check; openChat then also opens the chat window.
    /// </summary>
    public static async Task ShowButtonAsync(bool openChat = false)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        var docPath = doc?.Path;
        if (string.IsNullOrEmpty(docPath))
        {
            return;
        }
        
        var licenseManager = CyreTra.Instance?.LicenseManager;
        if (licenseManager != null)
        {
            var isAuthed = await global::CyreTra.Core.MelratiaDependencyInjection.AccountManager.IsTokenAuthedAsync();
            if (!isAuthed)
            {
                return;
            }
        }
        
        // A fresh instance starts at the main window's lower-right corner; a reused one is shown
        // again and, if the user placed it, moved back to that spot.
        if (_instance == null || _instance.IsDisposed)
        {
            _instance = new AgentFloatingButton();
            _instance.SetInitialPosition();
            _instance.Show();
        }
        else
        {
            _instance.Visible = true;
            _instance.BringToFront();

            if (_instance._userHasMoved && _instance._userPosition.HasValue)
            {
                _instance.Location = _instance._userPosition.Value;
            }
        }
        
        if (openChat)
        {
            _instance.ShowChatWindow();
        }
    }
    
    public static void ShowButton()
    {
        // Fire-and-forget wrapper that runs the async show on the UI thread; any failure inside is
        // not observed here.
        Application.Instance.AsyncInvoke(async () =>
        {
            await ShowButtonAsync();
        });
    }

    public static AgentFloatingButton GetInstance()
    {
        return _instance;
    }

    /// <summary>
    /// Unlike ToggleChatWindow, this only opens: a chat window that is already visible is left as
    /// is.
    /// </summary>
    public void ShowChatWindow()
    {
        if (_chatWindow == null)
        {
            _chatWindow = new AgentChatView();
            UpdateChatWindowPosition();

            // _isReconnectedStart=true 时窗口已被 ConnectionUI.RefreshWindowForNewConnection 关闭，
            // 不需要 Show()，ResumeReActLoopOnReconnect 会在连接就绪后自动恢复。
            if (!_chatWindow._isReconnectedStart)
            {
                // A chat window that starts in reconnect mode is created and positioned but not
                // shown here.
                _chatWindow.Show();
            }
        }
        else if (!_chatWindow.Visible)
        {
            UpdateChatWindowPosition();
            _chatWindow.Visible = true;
            _chatWindow.BringToFront();
            // 复用窗口：若此前历史加载被跳过或失败重置，在此时（用户明确打开）补加载一次
            _chatWindow.TryLoadHistoryIfNeeded();
        }
    }

    public void SetChatInputText(string text)
    {
        if (_chatWindow != null && !_chatWindow.IsDisposed)
        {
            _chatWindow.SetInputText(text);
        }
    }

    public void CloseChatWindow()
    {
        if (_chatWindow != null && !_chatWindow.IsDisposed && _chatWindow.Visible)
        {
            _chatWindow.Close();
        }
    }
    
    /// <summary>
    /// Hides the button and chat window instead of closing them, so session data survives and a
    /// later ShowButtonAsync reuses the same instance.
    /// </summary>
    public static void QuitMelratia()
    {
        if (_instance != null && !_instance.IsDisposed)
        {
            // 关闭前保存当前位置，避免再打开按钮时跳回初始位置
            if (!_instance._userHasMoved || !_instance._userPosition.HasValue)
            {
                // Saving the current location as a user position means UpdatePosition will restore
                // it rather than snap back to the default corner.
                _instance._userPosition = _instance.Location;
                _instance._userHasMoved = true;
            }
            
            // 会话未完成时关闭对话窗口，清空审批状态
            if (_instance._chatWindow != null && !_instance._chatWindow.IsDisposed)
            {
                _instance._chatWindow.ForceCloseApproval();
            }
            
            // 隐藏浮动按钮与对话窗口，仅保留会话数据，避免再打开 melratia 时任务仍被取消
            if (_instance._chatWindow != null && !_instance._chatWindow.IsDisposed)
            {
                _instance._chatWindow.Visible = false;
                _instance._chatWindow.CancelPendingFileSwitchReveal();
            }
            _instance.Visible = false;
            
            // 断开连接
            var connectionManager = global::CyreTra.Core.MelratiaDependencyInjection.ConnectionManager;
            if (connectionManager != null && connectionManager.IsConnected)
            {
                // The disconnect is queued on the UI thread and awaited there; errors are only
                // logged, and the button is already hidden by then.
                Application.Instance.AsyncInvoke(async () =>
                {
                    try
                    {
                        await connectionManager.StopConnectionAsync(false, true);
                        Logger.Info("Melratia agent closed");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error stopping connection: " + ex.Message);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Full teardown: the chat window and stop tooltip are disposed or closed, main-window handlers
    /// are removed, and _instance is cleared.
    /// </summary>
    public static void ForceClose()
    {
        if (_instance != null && !_instance.IsDisposed)
        {
            // ForceClose closes this form and drops the static reference; the next
            // ShowButtonAsync builds a new instance.
            if (_instance._chatWindow != null)
            {
                _instance._chatWindow.ForceDispose();
            }
            
            // 彻底释放时再关闭、销毁停止面板
            if (_instance._stopTaskTooltip != null && !_instance._stopTaskTooltip.IsDisposed)
            {
                _instance._stopTaskTooltip.Close();
                _instance._stopTaskTooltip = null;
            }
            
            // Unhooking first keeps the main window from calling UpdatePosition on a closed form.
            _instance.UnsubscribeFromMainWindowEvents();
            _instance.Close();
            _instance = null;
        }
    }

    private void InitializeEvents()
    {
        _drawable.MouseDown += OnMouseDown;
        _drawable.MouseMove += OnMouseMove;
        _drawable.MouseUp += OnMouseUp;
        _drawable.MouseEnter += OnMouseEnter;
        _drawable.MouseLeave += OnMouseLeave;
    }

    // 监听主窗口事件
    private void SubscribeToMainWindowEvents()
    {
        Window mainWindow = null;
        try
        {
            mainWindow = Rhino.UI.RhinoEtoApp.MainWindow;
        }
        catch { }

        if (mainWindow != null)
        {
            mainWindow.SizeChanged += OnMainWindowSizeChanged;
            mainWindow.LocationChanged += OnMainWindowLocationChanged;
        }
        // Places the button right away, even when no main window could be read.
        UpdatePosition();
    }

    private void UnsubscribeFromMainWindowEvents()
    {
        Window mainWindow = null;
        try
        {
            mainWindow = Rhino.UI.RhinoEtoApp.MainWindow;
        }
        catch { }

        if (mainWindow != null)
        {
            mainWindow.SizeChanged -= OnMainWindowSizeChanged;
            mainWindow.LocationChanged -= OnMainWindowLocationChanged;
        }
    }

    private void OnMainWindowSizeChanged(object sender, EventArgs e)
    {
        UpdatePosition();
    }

    private void OnMainWindowLocationChanged(object sender, EventArgs e)
    {
        UpdatePosition();
    }
    
    /// <summary>
    /// Setting Size here raises SizeChanged again, but then the size already matches, so the
    /// handler does not loop. The location at that moment is kept as the user's chosen position.
    /// </summary>
    private void OnSizeChangedPreventResize(object sender, EventArgs e)
    {
        if (Size.Width != ButtonSize || Size.Height != ButtonSize)
        {
            var currentLocation = Location;         
            Size = new Size(ButtonSize, ButtonSize);  
            _userHasMoved = true;
            _userPosition = currentLocation; 
            if (_chatWindow != null && _chatWindow.Visible)
            {
                UpdateChatWindowPosition();
            }
            ButtonMoved?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;

        // 固定使用 40x40
        var logoSize = (float)ButtonSize;
        
        if (_logoImage == null)
        {
            // Images load lazily on the first paint; if that load throws before the logo is set,
            // _logoImage stays null and the next paint tries again.
            LoadLogo();
        }
        
        // 工作中：Agent Logo 被停止按钮（默认/悬停）覆盖
        var imageToDraw = _logoImage;
        if (_isWorking)
        {
            // The hover variant also stands for the stopping state, so a stop in progress looks
            // pressed even without the mouse over it.
            var stopImage = _isStopping || _isHovering ? _stopHoverImage : _stopImage;
            // If the stop images failed to load, the logo is drawn while working.
            imageToDraw = stopImage ?? _logoImage;
        }

        if (imageToDraw != null)
        {
            var x = (ButtonSize - logoSize) / 2;
            var y = (ButtonSize - logoSize) / 2;
            g.DrawImage(imageToDraw, x, y, logoSize, logoSize);
        }
    }

    /// <summary>
    /// Loads the logo and the default and hover stop images as images and icons; a failure part way
    /// leaves later fields null without a retry.
    /// </summary>
    private void LoadLogo()
    {
        try
        {
            _logoImage = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Branding.MelratiaLogo.svg", LogoSize, LogoSize);
            _logoIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.Branding.MelratiaLogo.svg", LogoSize);

            _stopImage = ImageHelper.LoadSvgImage("Melratia.Assets.Images.AgentChat.stop_task_round_default.svg", ButtonSize, ButtonSize);
            _stopIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.stop_task_round_default.svg", ButtonSize);

            _stopHoverImage = ImageHelper.LoadSvgImage("Melratia.Assets.Images.AgentChat.stop_task_round_hover.svg", ButtonSize, ButtonSize);
            _stopHoverIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.stop_task_round_hover.svg", ButtonSize);
        }
        catch (Exception)
        {
            // 图片加载失败时忽略
        }
    }

    /// <summary>
    /// Shift takes priority over any mouse button and starts a drag; otherwise primary toggles chat
    /// or stops work, and alternate opens the menu.
    /// </summary>
    private async void OnMouseDown(object sender, MouseEventArgs e)
    {
        if (e.Modifiers.HasFlag(Keys.Shift))
        {
            _isDragging = true;
            _mouseOrigin = e.Location;
            Cursor = Cursors.Move;
        }
        else if (e.Buttons == MouseButtons.Primary)
        {
            if (_isWorking)
            {
                // While a stop is already in progress, further clicks are ignored so WorkCancelled
                // fires only once per stop.
                if (_isStopping)
                {
                    // 已在停止中，防止重复点击
                    return;
                }

                WorkCancelled?.Invoke(this, EventArgs.Empty);
                // Cancelling the token does not clear _isWorking here; the button keeps the stop
                // look until StartWorking's handler or SetWorkingState(false) resets it.
                CancelWork();
            }
            else
            {
                await HandleChatToggleAsync();
            }
        }
        else if (e.Buttons == MouseButtons.Alternate)
        {
            // 右键菜单
            ShowContextMenu(e.Location);
        }
    }

    /// <summary>
    /// An unauthenticated token opens the license dialog instead of the chat window; with no
    /// license manager the check is skipped.
    /// </summary>
    private async Task HandleChatToggleAsync()
    {
        var licenseManager = CyreTra.Instance?.LicenseManager;
        if (licenseManager != null)
        {
            var isAuthed = await global::CyreTra.Core.MelratiaDependencyInjection.AccountManager.IsTokenAuthedAsync();
            if (!isAuthed)
            {
                LicenseManagementView.ShowDialog(licenseManager);
                return;
            }
        }
        
        ToggleChatWindow();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_isDragging)
        {
            // The window moves with the cursor, so the cursor keeps returning to the same place in
            // the drawable. Example: origin (10,10), mouse at (15,12) gives delta (5,2), and the
            // window shifts by 5 and 2 pixels.
            var delta = e.Location - _mouseOrigin;
            var newPosition = new Point(
                (int)(Location.X + delta.X),
                (int)(Location.Y + delta.Y)
            );
            
            Location = newPosition;
            _userHasMoved = true;
            _userPosition = newPosition;

            // 拖动时，如果聊天窗口已打开，保持位置跟随
            if (_chatWindow != null && _chatWindow.Visible)
            {
                // The new point is passed in directly, so the chat window follows the same
                // coordinates just given to Location.
                UpdateChatWindowPosition(newPosition);
            }

            ButtonMoved?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnMouseUp(object sender, MouseEventArgs e)
    {
        // Ends any drag on release, whatever button was used.
        _isDragging = false;
        this.Cursor = Cursors.Default;
    }

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        _isHovering = true;
        _drawable.Invalidate();
        if (_isWorking)
        {
            // The tooltip appears only while working; leaving the button always hides it.
            ShowStopTaskTooltip();
        }
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        _isHovering = false;
        _drawable.Invalidate();
        HideStopTaskTooltip();
    }

    /// <summary>
    /// 工作中悬停时，在圆形停止按钮下方显示/刷新“停止任务”浮动提示。
    /// </summary>
    private void ShowStopTaskTooltip()
    {
        if (_stopTaskTooltip == null)
        {
            // The tooltip is created once and then reused; only ForceClose closes it.
            _stopTaskTooltip = new StopTaskTooltip();
        }

        // 工作中属于“停止任务”场景，存在停止中过渡态时显示“Stopping…”
        _stopTaskTooltip.SetText(_isStopping ? "Stopping…" : "Stop task");

        // 以圆形按钮左边缘为锚点，提示窗口整体向左偏移 25px
        var pos = new Point(
            Location.X - 25,
            Location.Y + ButtonSize + TooltipGap
        );

        _stopTaskTooltip.Location = pos;

        // Calling this again while the tooltip is visible updates only its text and location.
        if (!_stopTaskTooltip.Visible)
        {
            _stopTaskTooltip.Show();
        }
    }

    private void HideStopTaskTooltip()
    {
        if (_stopTaskTooltip != null && !_stopTaskTooltip.IsDisposed && _stopTaskTooltip.Visible)
        {
            _stopTaskTooltip.Visible = false;
        }
    }

    /// <summary>
    /// Starts a working period that ends on its own after 5 seconds, or sooner when the token is
    /// cancelled, for example by a stop click.
    /// </summary>
    public async void StartWorking()
    {
        try
        {
            if (_workCancellation != null)
            {
                _workCancellation.Cancel();
                _workCancellation.Dispose();
            }

            _isWorking = true;
            _workCancellation = new CancellationTokenSource();
            _drawable?.Invalidate();
            
            try
            {
                // 演示 5 秒
                await Task.Delay(5000, _workCancellation.Token);
                // Both a normal timeout and a cancellation clear _isWorking and repaint, restoring
                // the logo.
                _isWorking = false;
                _drawable?.Invalidate();
            }
            catch (TaskCanceledException)
            {
                _isWorking = false;
                _drawable?.Invalidate();
            }
            finally
            {
                _workCancellation?.Dispose();
                _workCancellation = null;
            }
        }
        catch (Exception)
        {
            _isWorking = false;
        }
    }

    private void CancelWork()
    {
        // 不立即恢复按钮状态
        _workCancellation?.Cancel();
    }

    /// <summary>
    /// External control of the working state: starting raises the button to the front, and ending
    /// clears the stopping state and hides the tooltip.
    /// </summary>
    public void SetWorkingState(bool isWorking)
    {
        _isWorking = isWorking;
        if (isWorking)
        {
            // 开始工作时，让按钮浮到最顶层
            BringToFront();
        }

        if (!isWorking)
        {
            // 工作结束后确保清除停止过渡态
            _isStopping = false;
            HideStopTaskTooltip();
        }

        _drawable?.Invalidate();
    }

    /// <summary>
    /// 设置停止中过渡态。
    /// true：显示停止按钮悬停态，悬停文案切到“Stopping…”。
    /// false：恢复正常的“Stop task”文案与状态。
    /// </summary>
    public void SetStoppingState(bool stopping)
    {
        // Repeated calls with the same value do nothing, so no redundant repaint or text update
        // happens.
        if (_isStopping == stopping)
        {
            return;
        }
        _isStopping = stopping;

        // 若提示正在显示，刷新文案
        if (_stopTaskTooltip != null && _stopTaskTooltip.Visible)
        {
            // A hidden tooltip is not refreshed here; ShowStopTaskTooltip sets the right text the
            // next time it opens.
            _stopTaskTooltip.SetText(stopping ? "Stopping…" : "Stop task");
        }

        _drawable?.Invalidate();
    }

    private void SetInitialPosition()
    {
        ResetPosition();
    }

    /// <summary>
    /// Moves the button to a margin inside the lower-right corner and clears _userHasMoved, so
    /// main-window tracking takes over again. Example: main bounds ending at right 1920 and bottom
    /// 1080 give (1920 - 40 - 50, 1080 - 40 - 50) = (1830, 990).
    /// </summary>
    public void ResetPosition()
    {
        Window mainWindow = null;
        try
        {
            mainWindow = Rhino.UI.RhinoEtoApp.MainWindow;
        }
        catch { }

        if (mainWindow != null && mainWindow.Screen != null)
        {
            var screenBounds = mainWindow.Screen.WorkingArea;

            // 主窗口可用于计算边界的区域
            var mainWindowBounds = mainWindow.Bounds;
            // An empty main-window rectangle falls back to the screen working area, so the button
            // is not placed off to a zero-size origin.
            var mainWindowSector = mainWindowBounds.Width > 0 && mainWindowBounds.Height > 0
                ? mainWindowBounds
                : screenBounds;

            // 初始定位在右下角
            var x = mainWindowSector.Right - ButtonSize - InitialMarginX;
            var y = mainWindowSector.Bottom - ButtonSize - InitialMarginY;

            var pt = new Point((int)x, (int)y);
            Location = pt;
            this.Size = new Size(ButtonSize, ButtonSize);
            _userHasMoved = false;
            _userPosition = pt;
        }
        else
        {
            // With no main window or screen, the primary screen's working area is used; if that is
            // also null, the location is left unchanged.
            var screen = Screen.PrimaryScreen;
            if (screen != null)
            {
                var wa = screen.WorkingArea;

                var x = wa.Right - ButtonSize - InitialMarginX;
                var y = wa.Bottom - ButtonSize - InitialMarginY;
                var pt = new Point((int)x, (int)y);
                Location = pt;
                this.Size = new Size(ButtonSize, ButtonSize);
                _userHasMoved = false;
                _userPosition = pt;
            }
        }
    }

    private void UpdatePosition()
    {
        // Main-window move and resize events during a drag are ignored so the button does not jump
        // away from the cursor.
        if (_isDragging)
        {
            // Do not update position while dragging to avoid snapping back
            return;
        }

        if (_userHasMoved && _userPosition.HasValue)
        {
            // If the user has moved the button to a preferred screen position, respect it
            if (Location != _userPosition.Value)
            {
                Location = _userPosition.Value;
                if (_chatWindow != null && _chatWindow.Visible)
                {
                    UpdateChatWindowPosition(null);
                }
                ButtonMoved?.Invoke(this, EventArgs.Empty);
            }
            return;
        }

        Window mainWindow = null;
        try
        {
            mainWindow = Rhino.UI.RhinoEtoApp.MainWindow;
        }
        catch { }

        if (mainWindow != null)
        {
            var mainBounds = mainWindow.Bounds;
            // This is the same corner formula as ResetPosition but uses the window's current Width
            // and Height, which the resize handler keeps at ButtonSize.
            var newLocation = new Point(
                mainBounds.Right - Width - InitialMarginX,
                mainBounds.Bottom - Height - InitialMarginY
            );

            if (Location != newLocation)
            {
                Location = newLocation;
                if (_chatWindow != null && _chatWindow.Visible)
                {
                    UpdateChatWindowPosition(null);
                }

                ButtonMoved?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// 返回对话窗口相对浮动按钮右下角的固定屏幕位置（以对话窗右下角为锚点）。
    /// 对话窗以右下角为原点增长，高度变化不影响 X 轴和底边，上边缘下推。
    /// 与 UpdateChatWindowPosition 共用同一公式，保证打开/拖拽后位置一致。
    /// margin=9 是对话窗底边离浮动按钮顶部的固定像素间距。
    /// </summary>
    public static Point GetWindowPositionAboveButton(Size windowSize)
    {
        if (_instance == null || _instance.IsDisposed)
            return Point.Empty;

        int btnLeft = _instance.Location.X;
        // 窗口右下角 = 按钮右边缘（不含 margin）
        int windowRight = btnLeft + ButtonSize;
        // 窗口左边缘由右下角推算，保证宽度增减时右下角不动
        int windowLeft = windowRight - windowSize.Width;
        // 窗口底边固定在按钮顶边上方 margin 像素，高度由此推算上边缘
        int windowTop = _instance.Location.Y - windowSize.Height - 9;

        return new Point(windowLeft, windowTop);
    }

    /// <summary>
    /// Mirrors GetWindowPositionAboveButton but reads the chat window's current ClientSize rather
    /// than a given size, so a resized chat window keeps its lower-right anchor.
    /// </summary>
    private void UpdateChatWindowPosition(Point? buttonLocation = null)
    {
        if (_chatWindow == null) return;

        // buttonLocation 可传入按钮当前实际位置（如拖拽中），默认用 Location
        int btnX = buttonLocation.HasValue ? buttonLocation.Value.X : Location.X;
        int btnY = buttonLocation.HasValue ? buttonLocation.Value.Y : Location.Y;

        // 锚点：按钮右下角（右边缘 = 按钮 X + 按钮宽，底边 = 按钮 Y）
        int rightEdge = btnX + ButtonSize;

        // 窗口尺寸随内容变化，每次从实际 ClientSize 算，保证高度变化时右下角不动
        int windowX = rightEdge - _chatWindow.ClientSize.Width;

        // 窗口底边距按钮顶部 9px，高度变化时顶边上推
        Point newLocation = new Point(windowX, btnY - _chatWindow.ClientSize.Height - 9);

        _chatWindow.SetFixedPosition(newLocation);
    }

    private void UpdateContextMenuPosition()
    {
        if (_contextMenu == null) return;

        // Puts the menu's lower-right corner at the button's centre. Example: button (1830,990),
        // client 40x40 and menu 120x80 give the centre (1850,1010) and the menu at (1730,930).
        var centerX = Location.X + (ClientSize.Width / 2);
        var centerY = Location.Y + (ClientSize.Height / 2);
        var newLocation = new Point(centerX - _contextMenu.ClientSize.Width, centerY - _contextMenu.ClientSize.Height);
        _contextMenu.Location = newLocation;
    }
    
    /// <summary>
    /// The first click creates and shows the chat window; later clicks switch its visibility, and
    /// the window is re-anchored only when it is shown again.
    /// </summary>
    private void ToggleChatWindow()
    {
        // 懒创建并设置窗口：位置让管理器计算并设置。
        if (_chatWindow == null)
        {
            _chatWindow = new AgentChatView();
            UpdateChatWindowPosition();
            
            // _isReconnectedStart=true 时窗口已被 ConnectionUI.RefreshWindowForNewConnection 关闭，
            // 不需要 Show()，ResumeReActLoopOnReconnect 会在连接就绪后自动恢复。
            if (!_chatWindow._isReconnectedStart)
            {
                _chatWindow.Show();
            }
        }
        else
        {
            // 切换显示时修正窗口位置到按钮右下角
            if (_chatWindow.Visible)
            {
                _chatWindow.Visible = false;
                // Hiding also cancels any pending reveal from a file switch, so the window does
                // not pop back up by itself.
                _chatWindow.CancelPendingFileSwitchReveal();
            }
            else
            {
                UpdateChatWindowPosition();
                _chatWindow.Visible = true;
                _chatWindow.BringToFront();
                // 重新打开后刷新会话区背景裁剪（图片已缓存时 Resize 回调可能不触发）
                _chatWindow.InvalidateConversationAreas();
                // 复用窗口：若此前历史加载被跳过或失败重置，在此时（用户明确打开）补加载一次
                _chatWindow.TryLoadHistoryIfNeeded();
            }
        }
    }

    /// <summary>
    /// Each right-click replaces the menu, so at most one menu from this button stays open.
    /// </summary>
    private void ShowContextMenu(PointF clickLocation)
    {
        // 关闭已存在的右键菜单后重新创建
        if (_contextMenu != null && !_contextMenu.IsDisposed)
        {
            _contextMenu.Close();
        }

        _contextMenu = new FloatingButtonContextMenu();
        _contextMenu.Owner = this;
        _contextMenu.Show();
        // Positioning happens after Show, so the menu's size is read after the window has been
        // shown.
        UpdateContextMenuPosition();
        
        // 非 macOS 上失去焦点时关闭菜单
        if (!Rhino.Runtime.HostUtils.RunningOnOSX)
        {
            _contextMenu.LostFocus += (s, e) =>
            {
                if (_contextMenu != null && !_contextMenu.IsDisposed)
                {
                    _contextMenu.Close();
                }
            };
        }
    }
}
