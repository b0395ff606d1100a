/*
 * Provides a borderless, transparent base window for floating dialogs whose size and screen
 * position stay locked. A subclass supplies the width and height, and the constructor builds the
 * window, centres it and places a rounded background as the first child of an absolute-position
 * layout. The SizeChanged and LocationChanged handlers undo outside resizes and moves. The window
 * may only move when the allow-position flag is set, either briefly by SetFixedPosition and the
 * reset path or through AllowPositionChange.
 */
using System;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;
using CyreTra.UI.Controls.Common.Backgrounds;
using CyreTra.UI.Styles;
using CyreTra.UI.Helpers;

namespace CyreTra.UI.Views.Base
{
    /// <summary>
    /// 浮动弹窗基类，提供通用的无边框弹窗功能
    /// </summary>
    public abstract class BaseFloatingDialog : Form
    {
        /// <summary>
        /// Absolute-position layout that holds the background and every child added through
        /// AddControl.
        /// </summary>
        protected PixelLayout _layout;
        protected RoundedBackground _background;
        /// <summary>
        /// When true, only the width is forced back to DialogWidth and the height may vary.
        /// </summary>
        protected bool _allowHeightChange;
        private bool _allowPositionChange;   // 允许位置改变的标志

        // 抽象属性，子类必须实现
        protected abstract int DialogWidth { get; }
        /// <summary>
        /// Both sizes are read from the base constructor, before the subclass constructor body
        /// runs, so overrides must not depend on fields the subclass sets in its constructor.
        /// </summary>
        protected abstract int DialogHeight { get; }

        // 可选的虚属性，子类可以重写
        protected virtual int BorderRadius => 8;
        protected virtual Color DialogBackgroundColor => MelratiaTheme.MelratiaDarkBackgroundColor;

        // 锁定的窗口位置
        private Point _fixedPosition = Point.Empty;

        /// <summary>
        /// Window setup must come first, because the background is sized from the ClientSize that
        /// setup assigns.
        /// </summary>
        protected BaseFloatingDialog()
        {
            InitializeBaseWindow();
            CreateBackgroundAndLayout();
        }

        /// <summary>
        /// 初始化窗口的基本设置
        /// </summary>
        private void InitializeBaseWindow()
        {
            // 设置所有者（如果可用）
            try
            {
                // If the main window cannot be read, the dialog simply stays without an owner.
                Owner = RhinoEtoApp.MainWindow;
            }
            catch (Exception)
            {
                // 主窗口不可用时继续
            }

            ShowInTaskbar = false;
            Topmost = false;

            // 使用虚属性设置窗口大小
            ClientSize = new Size(DialogWidth, DialogHeight);
            MinimumSize = new Size(DialogWidth, DialogHeight);
            Padding = new Padding(0);

            // macOS无边框窗口基础设置
            WindowStyle = WindowStyle.None;
            // A transparent window background lets the rounded background's corners show through.
            BackgroundColor = Colors.Transparent;

            // 添加窗口显示后的配置
            this.Shown += (s, e) =>
            {
                // 在窗口完全显示后配置原生属性
                Application.Instance.AsyncInvoke(() =>
                {
                    // AsyncInvoke defers the native configuration until the Shown event has
                    // finished, when the underlying window exists.
                    MacWindowHelper.ConfigureTransparentNSWindow(this);
                });
            };

            // 防止窗口大小被改变 - 但允许高度调整
            SizeChanged += OnSizeChangedPreventResize;

            // 防止窗口位置被改变
            LocationChanged += OnLocationChangedPreventMove;

            // 窗口居中显示
            CenterOnScreen();
        }

        /// <summary>
        /// 创建背景和布局
        /// </summary>
        private void CreateBackgroundAndLayout()
        {
            // 使用PixelLayout进行绝对定位
            _layout = new PixelLayout();

            // 使用虚属性创建背景
            _background = new RoundedBackground(ClientSize, BorderRadius, DialogBackgroundColor);
            _layout.Add(_background, Point.Empty);
            Content = _layout;
        }

        /// <summary>
        /// 防止窗口大小改变（但允许高度调整）
        /// </summary>
        private void OnSizeChangedPreventResize(object sender, EventArgs e)
        {
            // 强制保持宽度固定（由子类决定）
            if (_allowHeightChange)
            {
                // 允许高度调整，但保持宽度固定
                if (ClientSize.Width != DialogWidth)
                {
                    // Setting ClientSize raises SizeChanged again, but the sizes then match, so
                    // the handler stops there. For example, a drag to 500×300 with a width of 400
                    // becomes 400×300.
                    ClientSize = new Size(DialogWidth, ClientSize.Height);
                }
            }
            else
            {
                // 完全固定大小时的处理
                if (ClientSize.Width != DialogWidth || ClientSize.Height != DialogHeight)
                {
                    // For example, with 400×200 dialogs, a drag to 500×300 is reset to 400×200.
                    ClientSize = new Size(DialogWidth, DialogHeight);
                }
            }
        }
        /// <summary>
        /// 设置是否允许位置改变
        /// </summary>
        public bool AllowPositionChange
        {
            get => _allowPositionChange;
            set => _allowPositionChange = value;
        }

        /// <summary>
        /// 窗口位置失控时强制复位（忽略外部控制，除非显式允许）
        /// </summary>
        private void OnLocationChangedPreventMove(object sender, EventArgs e)
        {
            // While moves are allowed, every new location becomes the lock, so the window stays
            // wherever it was when the flag is cleared.
            if (_allowPositionChange)
            {
                // 允许改变：即便记录为空也同步当前位置
                _fixedPosition = Location;
                return;
            }

            // 初始化固定位置（首次显示后立即同步）
            if (_fixedPosition == Point.Empty)
            {
                // Point.Empty means no lock yet, so the first reported location is adopted. A
                // window sitting exactly at (0,0) is treated the same way.
                _fixedPosition = Location;
                return;
            }

            // 任何外部移动都强制回到锁定位置
            if (Location != _fixedPosition)
            {
                // The flag is raised around the reset so the LocationChanged event it triggers is
                // accepted rather than reverted.
                _allowPositionChange = true;
                Location = _fixedPosition;
                _allowPositionChange = false;
            }
        }

        /// <summary>
        /// 公共方法：设置固定位置，外部系统可以调用此方法来设置窗口位置
        /// </summary>
        /// <param name="newPosition">新的窗口位置</param>
        public void SetFixedPosition(Point newPosition)
        {
            _allowPositionChange = true;
            _fixedPosition = newPosition;
            // While the flag is true, the handler copies the new Location back into
            // _fixedPosition.
            Location = newPosition;
            _allowPositionChange = false;
        }
        /// <summary>
        /// 窗口居中显示
        /// </summary>
        protected void CenterOnScreen()
        {
            RectangleF screenBounds;

            // 尝试获取Owner窗口的屏幕信息
            Window ownerWindow = null;
            try
            {
                ownerWindow = RhinoEtoApp.MainWindow;
            }
            catch (Exception)
            {
                // 主窗口不可用时使用主屏幕
            }

            // The working area of the owner's screen is used when available, so the dialog centres
            // on the monitor Rhino is on.
            if (ownerWindow?.Screen != null)
            {
                // 相对于Owner窗口所在的屏幕居中
                screenBounds = ownerWindow.Screen.WorkingArea;
            }
            else
            {
                // 回退到主屏幕
                screenBounds = Screen.PrimaryScreen.WorkingArea;
            }

            // For example, a working area at X 0 with width 1920 and a client width of 400 gives 0
            // + 1520/2 = 760.
            var x = (int)(screenBounds.X + (screenBounds.Width - ClientSize.Width) / 2f);
            var y = (int)(screenBounds.Y + (screenBounds.Height - ClientSize.Height) / 2f);

            // 如果已经设置了固定位置，就使用固定位置，否则使用计算的中心位置
            if (_fixedPosition != Point.Empty)
            {
                // An existing lock is moved to the centre; otherwise the plain Location assignment
                // lets the move handler record the first lock.
                SetFixedPosition(new Point(x, y));
            }
            else
            {
                Location = new Point(x, y);
            }
        }

        /// <summary>
        /// 向弹窗内添加控件
        /// </summary>
        protected void AddControl(Control control, int x, int y)
        {
            // Coordinates are relative to the dialog's client area, the same space in which the
            // background sits at (0,0).
            _layout.Add(control, new Point(x, y));
        }

        /// <summary>
        /// 向弹窗内添加控件（使用Point）
        /// </summary>
        protected void AddControl(Control control, Point location)
        {
            _layout.Add(control, location);
        }

        /// <summary>
        /// 移动控件位置
        /// </summary>
        protected void MoveControl(Control control, int x, int y)
        {
            // The control must already be in _layout, for example through AddControl.
            _layout.Move(control, x, y);
        }
    }
}
