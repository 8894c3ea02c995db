using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Controls
{
    /// <summary>
    /// Implements a user control for visually rendering an array of 8 Leds.
    /// </summary>
    public partial class LedArrayControl : UserControl
    {
        /// <summary>
        /// Color of the virtual leds.
        /// </summary>
        public enum LedArrayColor {
            /// <summary>
            /// Red led.
            /// </summary>
            LedRed,

            /// <summary>
            /// Green led.
            /// </summary>
            LedGreen
        }

        // convenience array object for visual controls.
        private Ellipse[] _ellipseArray;

        // current color
        private LedArrayColor _color;

        // current state of the leds.
        private byte _state;

        // indicator of visibility
        private bool _isVisible;

        /// <summary>
        /// Constructor for the <see cref="LedArrayControl"/> class.
        /// </summary>
        public LedArrayControl() {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the control when it was loaded on the parent object.
        /// </summary>
        /// <param name="sender">Parent object.</param>
        /// <param name="e">Empty event argument.</param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // create an array of ellipses to simplify the management.
            _ellipseArray = new [] {this.led1, this.led2, this.led3, this.led4, this.led5, this.led6, this.led7, this.led8};
            // Loading resets the state to 0 and visibility to true, so values set through
            // ArrayState or LedsAreVisible before Loaded are lost. The color is kept.
            _state = 0;
            _isVisible = true;
            UpdateVisualControls();
        }

        /// <summary>
        /// Gets and sets the color of the array.
        /// </summary>
        public LedArrayColor ArrayColor
        {
            get { return _color; }
            set
            {
                _color = value;
                UpdateVisualControls();
            }
        }

        /// <summary>
        /// Get and sets the array state.
        /// </summary>
        public byte ArrayState
        {
            get { return _state; }
            set
            {
                // Copies value bit by bit, so _state ends equal to value. For example, 0x81 turns
                // on bits 7 and 0.
                for (var i = 0; i < 8; i++)
                    if ((value & (1 << i)) > 0)
                        _state |= (byte)(1 << i);
                    else
                        _state &= (byte)~(1 << i);

                UpdateVisualControls();
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the leds.
        /// </summary>
        public bool LedsAreVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                SetVisibility(); 
            }
        }
 
        /// <summary>
        /// Updates the state of the array using the stored in the current state.
        /// </summary>
        private void UpdateVisualControls()
        {
            // The ellipses exist only after Loaded. Values set before then are stored and drawn
            // when Loaded redraws.
            if (_ellipseArray == null)
                return;

            // Bit i drives _ellipseArray[7-i], so the most significant bit is led1 and bit 0 is
            // led8. A state of 0x01 lights only led8. FindResource throws if any of the four brush
            // keys is missing.
            for (var i = 0; i < 8; i++)
                if ((_state & (1 << i)) > 0)
                    if (_color == LedArrayColor.LedGreen)
                        _ellipseArray[7-i].Fill = (Brush)this.FindResource("GreenOn");
                    else
                        _ellipseArray[7-i].Fill = (Brush)this.FindResource("RedOn");
                else 
                    if (_color == LedArrayColor.LedGreen)
                        _ellipseArray[7-i].Fill = (Brush)this.FindResource("GreenOff");
                    else
                        _ellipseArray[7-i].Fill = (Brush)this.FindResource("RedOff");
        }

        /// <summary>
        /// Flips the leds' state if they are intersecting with the specified area.
        /// </summary>
        /// <param name="rcArea">Area to be tested for intersection.</param>
        public bool FlipIfInsideRect(Rect rcArea) {

            bool wasIn = false;

            // There is no _ellipseArray check here, so this must only be called after Loaded. Each
            // led's bounds are translated to the root element's space, so rcArea must use that
            // space as well. Every intersecting led is flipped, not just the first.
            for (var i = 0; i < 8; i++) {
                var ptTopLeft = new Point(_ellipseArray[i].RenderedGeometry.Bounds.Left, _ellipseArray[i].RenderedGeometry.Bounds.Top);
                ptTopLeft = _ellipseArray[i].TranslatePoint(ptTopLeft, null);  // Translate to the root coordinate space
                var ptBottomRight = new Point(_ellipseArray[i].RenderedGeometry.Bounds.Right, _ellipseArray[i].RenderedGeometry.Bounds.Bottom);
                ptBottomRight = _ellipseArray[i].TranslatePoint(ptBottomRight, null);

                var uiRect = new Rect(ptTopLeft, ptBottomRight);

                if (rcArea.IntersectsWith(uiRect))
                    {
                        // Index i maps to bit 7-i, matching UpdateVisualControls.
                        _state = (byte) (_state ^ (1 << (7-i)));
                        wasIn = true;
                    }
            }
            
            UpdateVisualControls();
            return wasIn;
        }

        public bool FlipPoint(Point pt)
        {
            // pt is relative to this control. The method returns true whenever any part of the
            // control is hit, even a part that is not a led, and then nothing flips.
            var result = VisualTreeHelper.HitTest(this, pt);
            if (result != null)
            {
                for (var i = 0; i < 8; i++)
                    if (result.VisualHit == _ellipseArray[i])
                    {
                        _state = (byte)(_state ^ (1 << (7 - i)));
                        break;
                    }
                UpdateVisualControls();
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Updates the visual controls to indicate the current state of the array control.
        /// </summary>
        /// <param name="preview"> Use <see cref="true"/> to preview the control or <see cref="false"/> to show the current
        /// state restored from the <see cref="LedsAreVisible"/> property.</param>
        public void UpdatePreview(bool preview)
        {
            if (_ellipseArray == null)
                return;

            // Preview only hides leds that are off. It never reshows leds that were already
            // hidden.
            if (preview)
            {
                // hide only the leds that are off.
                for (var i = 0; i < 8; i++)
                {
                    if ((_state & (1 << (7-i))) == 0)
                        _ellipseArray[i].Visibility = System.Windows.Visibility.Hidden;
                }
            }
            else
            {
                // When LedsAreVisible is false, the leds stay hidden as SetVisibility left them.
                if (_isVisible)
                    foreach (var el in _ellipseArray)
                        el.Visibility = System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// Sets global visibility. If <see cref="false"/> individual 
        /// led visibility will be overriden.
        /// </summary>
        private void SetVisibility()
        {
            if (_ellipseArray == null)
                return;

            // Hidden rather than Collapsed keeps each led's layout space.
            foreach (var el in _ellipseArray)
                if (_isVisible)
                    el.Visibility = System.Windows.Visibility.Visible;
                else
                    el.Visibility = System.Windows.Visibility.Hidden;
        }
    }
}
