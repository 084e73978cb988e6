using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Bravibex.Controls
{
    public class AnimImage : UserControl
    {
        private IContainer components;

        private Timer timer;

        private Image _image;

        private List<Image> _imageList = new List<Image>();

        private int _index;

        private int _startIndex;

        private int _stopIndex;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
                ClearImageList();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            timer = new Timer(components);
            SuspendLayout();
            timer.Interval = 500;
            timer.Tick += Timer_Tick;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Transparent;
            Name = "AnimPicture";
            Size = new Size(513, 441);
            Load += AnimImage_Load;
            Paint += AnimImage_Paint;
            ResumeLayout(false);
        }

        public int StartIndex
        {
            get
            {
                return _startIndex;
            }
            set
            {
                // Values past the last frame are clamped to it; with no frames loaded this stores
                // 0, the first frame.
                if (value < _imageList.Count)
                {
                    _startIndex = value;
                }
                else
                {
                    _startIndex = Math.Max(_imageList.Count - 1, 0);
                }
            }
        }

        public int StopIndex
        {
            get
            {
                return _stopIndex;
            }
            set
            {
                if (value < _imageList.Count)
                {
                    _stopIndex = value;
                }
                else
                {
                    _stopIndex = _imageList.Count - 1;
                }
            }
        }

        public AnimImage()
        {
            InitializeComponent();
        }

        private bool IsValidImage(string fileName)
        {
            try
            {
                // The file is opened once and released only to test that it decodes, so an
                // unreadable file is skipped instead of throwing from AddImage.
                using (Image.FromFile(fileName))
                {
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public void AddImage(string fileName)
        {
            if (IsValidImage(fileName))
            {
                _imageList.Add(Image.FromFile(fileName));
                // Each added frame moves the loop end to the newest frame, replacing any StopIndex
                // set earlier.
                _stopIndex = _imageList.Count - 1;
            }
        }

        public void ClearImageList()
        {
            foreach (Image image in _imageList)
            {
                image.Dispose();
            }
            _imageList.Clear();
            // The cleared reference would otherwise point at a disposed image on the next paint.
            _image = null;
            _index = 0;
            _startIndex = 0;
            _stopIndex = 0;
        }

        public void ShowImage(int idx)
        {
            if (_imageList.Count > idx)
            {
                _image = _imageList[idx];
                Refresh();
            }
            else
            {
                _image = null;
            }
        }

        public void StartAnim()
        {
            _index = 0;
            timer.Start();
        }

        public void StopAnim()
        {
            timer.Stop();
        }

        private void AnimImage_Load(object sender, EventArgs e)
        {
            DoubleBuffered = true;
        }

        private void AnimImage_Paint(object sender, PaintEventArgs e)
        {
            if (_image != null)
            {
                // Stretches to the whole control, ignoring the picture's aspect ratio.
                Rectangle destRect = new Rectangle(0, 0, Width, Height);
                e.Graphics.DrawImage(_image, destRect);
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_imageList.Count > 0)
            {
                // The frame is taken before advancing, so after the StopIndex frame the next tick
                // shows StartIndex. With five frames, start 1 and stop 3, ticks show 0, 1, 2, 3,
                // 1, 2, 3.
                _image = _imageList[_index];
                _index++;
                if (_index > _stopIndex)
                {
                    _index = _startIndex;
                }
                Invalidate();
            }
            else
            {
                _image = null;
            }
        }
    }
}
