using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace GalneTia
{
    public class NotificationMenuStrip : ContextMenuStrip
    {
        IContainer components;

        ToolStripMenuItem TitleMenuItem;
        ToolStripSeparator UpdateSeparator;
        ToolStripSeparator InfoTopSeparator;

        ToolStripMenuItem UpdateMenuItem;
        ToolStripMenuItem QuickScanMenuItem;
        ToolStripMenuItem FullScanMenuItem;
        ToolStripMenuItem StopScanMenuItem;
        ToolStripLabel ConnectionStatusLabel;
        ToolStripLabel InfoStatusLabel;
        ToolStripLabel InfoUpdateLabel;
        ToolStripLabel InfoSignatureDbVersionLabel;
        ToolStripLabel InfoVersionLabel;
        ToolStripLabel InfoLastFullScanLabel;
        ToolStripLabel InfoLastQuickScanLabel;
        ToolStripSeparator TitleSeparator;
        ToolStripLabel InfoOnDemandRunningLabel;
        ToolStripSeparator InfoBottomSeparator;
        private PrivateFontCollection pfc { get; set; } = null;

        public string Title
        {
            get
            {
                return this.TitleMenuItem.Text;
            }

            set
            {
                this.TitleMenuItem.Text = value;
            }
        }

        public string InfoStatus
        {
            get
            {
                return GetMenuInfo(this.InfoStatusLabel, Properties.Resources.MenuInfoStatus);
            }

            set
            {
                SetMenuInfo(this.InfoStatusLabel, Properties.Resources.MenuInfoStatus, value);
            }
        }

        public string ConnectionStatus
        {
            get
            {
                return GetMenuInfo(this.ConnectionStatusLabel, Properties.Resources.MenuConnectionStatus);
            }

            set
            {
                SetMenuInfo(this.ConnectionStatusLabel, Properties.Resources.MenuConnectionStatus, value);
            }
        }

        public string InfoOnDemandRunning
        {
            get
            {
                return GetMenuInfo(this.InfoOnDemandRunningLabel, string.Empty);
            }

            set
            {
                SetMenuInfo(this.InfoOnDemandRunningLabel, string.Empty, value);
            }
        }

        public bool IsOnDemandRunning
        {
            get
            {
                return this.InfoOnDemandRunningLabel.Visible;
            }

            set
            {
                this.InfoOnDemandRunningLabel.Visible = value;
            }
        }

        public string InfoLastUpdate
        {
            get
            {
                return GetMenuInfo(this.InfoUpdateLabel, Properties.Resources.MenuInfoLastUpdate);
            }

            set
            {
                SetMenuInfo(this.InfoUpdateLabel, Properties.Resources.MenuInfoLastUpdate, value);
            }
        }

        public string InfoLastFullScan
        {
            get
            {
                return GetMenuInfo(this.InfoLastFullScanLabel, Properties.Resources.MenuInfoLastFullScanTime);
            }

            set
            {
                SetMenuInfo(this.InfoLastFullScanLabel, Properties.Resources.MenuInfoLastFullScanTime, value);
            }
        }

        public string InfoLastQuickScan
        {
            get
            {
                return GetMenuInfo(this.InfoLastQuickScanLabel, Properties.Resources.MenuInfoLastQuickScanTime);
            }

            set
            {
                SetMenuInfo(this.InfoLastQuickScanLabel, Properties.Resources.MenuInfoLastQuickScanTime, value);
            }
        }

        public string InfoSignatureDbVersion
        {
            get
            {
                return GetMenuInfo(this.InfoSignatureDbVersionLabel, Properties.Resources.MenuInfoSignatureDbVersion);
            }

            set
            {
                SetMenuInfo(this.InfoSignatureDbVersionLabel, Properties.Resources.MenuInfoSignatureDbVersion, value);
            }
        }

        public string InfoVersion
        {
            get
            {
                return GetMenuInfo(this.InfoVersionLabel, Properties.Resources.MenuInfoVersion);
            }

            set
            {
                SetMenuInfo(this.InfoVersionLabel, Properties.Resources.MenuInfoVersion, value);
            }
        }

        private byte[][] CustomFontsData { get; } = new byte[][] { Properties.Resources.Roboto_Medium, Properties.Resources.Roboto_Regular };

        public NotificationMenuStrip()
        {
            this.CreateCustomFonts();
            this.InitializeComponent();
            this.Renderer = new LanviroMenuStripRenderer();

            this.TitleSeparator.Tag = RenderType.Title;
            this.TitleMenuItem.Tag = RenderType.Title;
            this.UpdateSeparator.Tag = RenderType.Title;
            this.UpdateMenuItem.Tag = RenderType.Normal;
            this.QuickScanMenuItem.Tag = RenderType.Normal;
            this.FullScanMenuItem.Tag = RenderType.Normal;
            this.StopScanMenuItem.Tag = RenderType.Normal;
            this.InfoTopSeparator.Tag = RenderType.Info;
            this.ConnectionStatusLabel.Tag = RenderType.Info;
            this.InfoStatusLabel.Tag = RenderType.Info;
            this.InfoUpdateLabel.Tag = RenderType.Info;
            this.InfoSignatureDbVersionLabel.Tag = RenderType.Info;
            this.InfoVersionLabel.Tag = RenderType.Info;
            this.InfoLastFullScanLabel.Tag = RenderType.Info;
            this.InfoLastQuickScanLabel.Tag = RenderType.Info;
            this.InfoBottomSeparator.Tag = RenderType.Info;

            SetHeaderFont(this.TitleMenuItem, 3);
            SetNormalFont(this.UpdateMenuItem);
            SetNormalFont(this.QuickScanMenuItem);
            SetNormalFont(this.FullScanMenuItem);
            SetNormalFont(this.StopScanMenuItem);
            SetNormalFont(this.InfoStatusLabel);
            SetNormalFont(this.InfoUpdateLabel);
            SetNormalFont(this.InfoSignatureDbVersionLabel);
            SetNormalFont(this.InfoVersionLabel);
            SetNormalFont(this.InfoLastFullScanLabel);
            SetNormalFont(this.InfoLastQuickScanLabel);

            this.ShowItemToolTips = true;

            UpdateMenuItem.Click += UpdateMenuItem_Click;
            UpdateMenuItem.Text = Properties.Resources.MenuUpdate;
            UpdateMenuItem.ToolTipText = Properties.Resources.MenuUpdateTooltip;
            UpdateMenuItem.AutoToolTip = UpdateMenuItem.ToolTipText.Length > 0;

            QuickScanMenuItem.Click += QuickScanMenuItem_Click;
            QuickScanMenuItem.Text = Properties.Resources.MenuQuickScan;
            QuickScanMenuItem.ToolTipText = Properties.Resources.MenuQuickScanTooltip;
            QuickScanMenuItem.AutoToolTip = QuickScanMenuItem.ToolTipText.Length > 0;

            FullScanMenuItem.Click += FullScanMenuItem_Click;
            FullScanMenuItem.Text = Properties.Resources.MenuFullScan;
            FullScanMenuItem.ToolTipText = Properties.Resources.MenuFullScanTooltip;
            FullScanMenuItem.AutoToolTip = FullScanMenuItem.ToolTipText.Length > 0;

            StopScanMenuItem.Click += StopScanMenuItem_Click;
            StopScanMenuItem.Text = Properties.Resources.MenuStopScan;
            StopScanMenuItem.ToolTipText = Properties.Resources.MenuStopScanTooltip;
            StopScanMenuItem.AutoToolTip = StopScanMenuItem.ToolTipText.Length > 0;

            ConnectionStatus = string.Empty;
            InfoStatus = string.Empty;
            InfoLastUpdate = string.Empty;
            InfoLastFullScan = string.Empty;
            InfoLastQuickScan = string.Empty;
            InfoSignatureDbVersion = string.Empty;
            InfoVersion = string.Empty;

            this.ShowImageMargin = false;
        }

        public void DisposeCustomFonts()
        {
            if (this.pfc != null)
            {
                this.pfc.Dispose();
                this.pfc = null;
            }
        }

        // Usage of private fonts guide:
        // https://msdn.microsoft.com/en-us/library/system.drawing.text.privatefontcollection.addmemoryfont(v=vs.110).aspx?f=255&MSPPError=-2147217396
        void CreateCustomFonts()
        {
            // Mono's libgdiplus measures text in memory fonts with random huge heights, so the menu
            // keeps its default fonts there.
            if (this.pfc == null && Type.GetType("Mono.Runtime") == null)
            {
                try
                {
                    this.pfc = new PrivateFontCollection();

                    foreach (byte[] data in this.CustomFontsData)
                    {
                        int arraySize = data.Length;

#pragma warning disable CA2000 // Dispose objects before losing scope -- Passed to function. Fixed in setup
                        IntPtr memBuffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(arraySize);
#pragma warning restore CA2000

                        System.Runtime.InteropServices.Marshal.Copy(data, 0, memBuffer, arraySize);

                        this.pfc.AddMemoryFont(memBuffer, arraySize);
                    }
                }
                catch (OutOfMemoryException)
                {
                    // The resources were exhausted. Could not create the new font.
                    this.pfc = null;
                }
            }
        }

        void SetHeaderFont(ToolStripItem toolStripItem, float size = 0)
        {
            if (this.pfc != null)
            {
                toolStripItem.Font = new Font(this.pfc.Families[0],
                    toolStripItem.Font.Size + size, FontStyle.Bold);
            }
        }

        void SetHeaderFont(Control control, float size = 0)
        {
            if (this.pfc != null)
            {
                control.Font = new Font(this.pfc.Families[0],
                    control.Font.Size + size, control.Font.Style);
            }
        }

        void SetNormalFont(ToolStripItem toolStripItem)
        {
            if (this.pfc != null)
            {
                toolStripItem.Font = new Font(this.pfc.Families[1],
                    toolStripItem.Font.Size, toolStripItem.Font.Style);
            }
        }

        void SetNormalFont(Control control)
        {
            if (this.pfc != null)
            {
                control.Font = new Font(this.pfc.Families[1],
                    control.Font.Size, control.Font.Style);
            }
        }

        #region Menu Functionality

        public event EventHandler OnMenuUpdate;
        public event EventHandler OnQuickScan;
        public event EventHandler OnFullScan;
        public event EventHandler OnStopScan;

        void UpdateMenuItem_Click(object sender, EventArgs e)
        {
            OnMenuUpdate?.Invoke(sender, e);
        }

        void QuickScanMenuItem_Click(object sender, EventArgs e)
        {
            OnQuickScan?.Invoke(sender, e);
        }

        void FullScanMenuItem_Click(object sender, EventArgs e)
        {
            OnFullScan?.Invoke(sender, e);
        }

        void StopScanMenuItem_Click(object sender, EventArgs e)
        {
            OnStopScan?.Invoke(sender, e);
        }

        string GetMenuInfo(ToolStripLabel toolStripLabel, string label)
        {
            return toolStripLabel.Text.Substring(label.Length + 2);
        }

        void SetMenuInfo(ToolStripLabel toolStripLabel, string label, string value)
        {
            toolStripLabel.Text = string.Format("{0}: {1}", label, value);
        }
        #endregion

        #region Component Generated Code

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            this.UpdateSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.InfoTopSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.UpdateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.QuickScanMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.FullScanMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.StopScanMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.TitleMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ConnectionStatusLabel = new System.Windows.Forms.ToolStripLabel();
            this.InfoStatusLabel = new System.Windows.Forms.ToolStripLabel();
            this.InfoUpdateLabel = new System.Windows.Forms.ToolStripLabel();
            this.InfoLastFullScanLabel = new System.Windows.Forms.ToolStripLabel();
            this.InfoLastQuickScanLabel = new System.Windows.Forms.ToolStripLabel();
            this.InfoSignatureDbVersionLabel = new System.Windows.Forms.ToolStripLabel();
            this.InfoVersionLabel = new System.Windows.Forms.ToolStripLabel();
            this.TitleSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.InfoOnDemandRunningLabel = new System.Windows.Forms.ToolStripLabel();
            this.InfoBottomSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.SuspendLayout();
            // 
            // UpdateSeparator
            // 
            this.UpdateSeparator.Name = "UpdateSeparator";
            this.UpdateSeparator.Size = new System.Drawing.Size(133, 6);
            // 
            // InfoTopSeparator
            // 
            this.InfoTopSeparator.Name = "InfoTopSeparator";
            this.InfoTopSeparator.Size = new System.Drawing.Size(133, 6);
            // 
            // UpdateMenuItem
            // 
            this.UpdateMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.UpdateMenuItem.Name = "UpdateMenuItem";
            this.UpdateMenuItem.Size = new System.Drawing.Size(136, 22);
            this.UpdateMenuItem.Text = "Update";
            this.UpdateMenuItem.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // QuickScanMenuItem
            // 
            this.QuickScanMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.QuickScanMenuItem.Name = "QuickScanMenuItem";
            this.QuickScanMenuItem.Size = new System.Drawing.Size(136, 22);
            this.QuickScanMenuItem.Text = "Quick Scan";
            this.QuickScanMenuItem.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // FullScanMenuItem
            // 
            this.FullScanMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.FullScanMenuItem.Name = "FullScanMenuItem";
            this.FullScanMenuItem.Size = new System.Drawing.Size(136, 22);
            this.FullScanMenuItem.Text = "Full Scan";
            this.FullScanMenuItem.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // StopScanMenuItem
            // 
            this.StopScanMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.StopScanMenuItem.Name = "StopScanMenuItem";
            this.StopScanMenuItem.Size = new System.Drawing.Size(136, 22);
            this.StopScanMenuItem.Text = "Stop Scan";
            this.StopScanMenuItem.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // TitleMenuItem
            // 
            this.TitleMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.TitleMenuItem.Enabled = true;
            this.TitleMenuItem.Name = "TitleMenuItem";
            this.TitleMenuItem.Size = new System.Drawing.Size(136, 22);
            this.TitleMenuItem.Text = "Lanviro";
            // 
            // ConnectionStatusLabel
            // 
            this.ConnectionStatusLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.ConnectionStatusLabel.Enabled = false;
            this.ConnectionStatusLabel.Name = "ConnectionStatusLabel";
            this.ConnectionStatusLabel.Size = new System.Drawing.Size(0, 0);
            // 
            // InfoStatusLabel
            // 
            this.InfoStatusLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.InfoStatusLabel.Enabled = false;
            this.InfoStatusLabel.Name = "InfoStatusLabel";
            this.InfoStatusLabel.Size = new System.Drawing.Size(0, 0);
            // 
            // InfoUpdateLabel
            // 
            this.InfoUpdateLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.InfoUpdateLabel.Enabled = false;
            this.InfoUpdateLabel.Name = "InfoUpdateLabel";
            this.InfoUpdateLabel.Size = new System.Drawing.Size(0, 0);
            // 
            // InfoLastQuickScanLabel
            // 
            this.InfoLastQuickScanLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.InfoLastQuickScanLabel.Enabled = false;
            this.InfoLastQuickScanLabel.Name = "InfoLastQuickScanLabel";
            this.InfoLastQuickScanLabel.Size = new System.Drawing.Size(0, 0);
            // 
            // InfoLastFullScanLabel
            // 
            this.InfoLastFullScanLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.InfoLastFullScanLabel.Enabled = false;
            this.InfoLastFullScanLabel.Name = "InfoLastFullScanLabel";
            this.InfoLastFullScanLabel.Size = new System.Drawing.Size(0, 0);
            // 
            // InfoSignatureDbVersionLabel
            // 
            this.InfoSignatureDbVersionLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.InfoSignatureDbVersionLabel.Enabled = false;
            this.InfoSignatureDbVersionLabel.Name = "InfoSignatureDbVersionLabel";
            this.InfoSignatureDbVersionLabel.Size = new System.Drawing.Size(0, 0);
            // 
            // InfoVersionLabel
            // 
            this.InfoVersionLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.InfoVersionLabel.Enabled = false;
            this.InfoVersionLabel.Name = "InfoVersionLabel";
            this.InfoVersionLabel.Size = new System.Drawing.Size(0, 0);
            // 
            // TitleSeparator
            // 
            this.TitleSeparator.Name = "TitleSeparator";
            this.TitleSeparator.Size = new System.Drawing.Size(133, 6);
            // 
            // InfoOnDemandRunningLabel
            // 
            this.InfoOnDemandRunningLabel.Name = "InfoOnDemandRunningLabel";
            this.InfoOnDemandRunningLabel.Size = new System.Drawing.Size(0, 0);
            // 
            // InfoBottomSeparator
            // 
            this.InfoBottomSeparator.Name = "InfoBottomSeparator";
            this.InfoBottomSeparator.Size = new System.Drawing.Size(133, 6);
            // 
            // NotificationMenuStrip
            // 
            this.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.TitleSeparator,
            this.TitleMenuItem,
            this.UpdateSeparator,
            this.UpdateMenuItem,
            this.QuickScanMenuItem,
            this.FullScanMenuItem,
            this.StopScanMenuItem,
            this.InfoTopSeparator,
            this.ConnectionStatusLabel,
            this.InfoStatusLabel,
            this.InfoOnDemandRunningLabel,
            this.InfoUpdateLabel,
            this.InfoLastFullScanLabel,
            this.InfoLastQuickScanLabel,
            this.InfoSignatureDbVersionLabel,
            this.InfoVersionLabel,
            this.InfoBottomSeparator});
            this.Name = "TrayIconContextMenu";
            this.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.Size = new System.Drawing.Size(137, 87);
            this.ResumeLayout(false);

        }
        #endregion

        #region LanviroMenuStripRenderer

        enum RenderType
        {
            Normal,
            Title,
            Info
        }

        struct LanviroMenuItemRenderProperties
        {
            public LanviroMenuItemRenderProperties(bool discardColorChangeOnSelect, Color backColor, Color foreColor)
                : this(discardColorChangeOnSelect, backColor, foreColor, 0, 0)
            {
            }

            public LanviroMenuItemRenderProperties(bool discardColorChangeOnSelect, Color backColor, Color foreColor, int rightOffset, int leftOffset)
            {
                this.DiscardColorChangeOnSelect = discardColorChangeOnSelect;
                this.BackColor = backColor;
                this.ForeColor = foreColor;

                this.RightOffset = rightOffset;
                this.LeftOffset = leftOffset;
            }

            public bool DiscardColorChangeOnSelect { get; private set; }
            public Color BackColor { get; private set; }
            public Color ForeColor { get; private set; }
            public int RightOffset { get; private set; }
            public int LeftOffset { get; private set; }

            public void Set(ToolStripItem item)
            {
                if (Color.Empty != this.BackColor)
                {
                    item.BackColor = this.BackColor;
                }

                if (Color.Empty != this.ForeColor)
                {
                    item.ForeColor = this.ForeColor;
                }
            }

            public Rectangle GetMenuItemRectangle(Size currentSize)
            {
                currentSize.Width = currentSize.Width - this.RightOffset;
                Rectangle rect = new Rectangle(new Point(this.LeftOffset, 0), currentSize);
                return rect;
            }
        }

        static Color TitleBackColor { get; } = Color.FromArgb(21, 155, 201);
        static Color TitleForeColor { get; } = Color.White;

        static Dictionary<RenderType, LanviroMenuItemRenderProperties> LanviroMenuItemRenderItems = new Dictionary<RenderType, LanviroMenuItemRenderProperties>
        {
            { RenderType.Normal, new LanviroMenuItemRenderProperties(false, Color.FromArgb(226, 237, 244), Color.Empty) },
            { RenderType.Title, new LanviroMenuItemRenderProperties(true, TitleBackColor, TitleForeColor, 3, 2) },
            { RenderType.Info, new LanviroMenuItemRenderProperties(false, Color.White, Color.DimGray) }
        };

        class LanviroMenuStripRenderer : ToolStripProfessionalRenderer
        {
            bool HasCustomRender(ToolStripItem item, out LanviroMenuItemRenderProperties renderItemProperties)
            {
                if (item.Tag is RenderType type
                    && NotificationMenuStrip.LanviroMenuItemRenderItems.TryGetValue(type, out renderItemProperties))
                {
                    return true;
                }

                renderItemProperties = NotificationMenuStrip.LanviroMenuItemRenderItems[RenderType.Normal];
                return false;
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                if (this.HasCustomRender(e.Item, out LanviroMenuItemRenderProperties renderItem))
                {
                    renderItem.Set(e.Item);
                    base.OnRenderItemText(e);
                }
                else
                {
                    base.OnRenderItemText(e);
                }
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
            {
                if (this.HasCustomRender(e.Item, out LanviroMenuItemRenderProperties renderItem))
                {
                    renderItem.Set(e.Item);

                    int width = e.Item.Width;
                    int height = e.Item.Height;

                    using (var brush = new SolidBrush(e.Item.BackColor))
                    using (var pen = new Pen(e.Item.BackColor))
                    {
                        e.Graphics.FillRectangle(brush, 0, 0, width, height);
                        e.Graphics.DrawLine(pen, 4, height / 2, width - 4, height / 2);
                    }
                }
                else
                {
                    base.OnRenderSeparator(e);
                }
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                base.OnRenderMenuItemBackground(e);

                if (this.HasCustomRender(e.Item, out LanviroMenuItemRenderProperties renderItem)
                    && e.Item.Selected
                    && renderItem.DiscardColorChangeOnSelect)
                {
                    Rectangle rc = renderItem.GetMenuItemRectangle(e.Item.Size);
                    Color color = NotificationMenuStrip.TitleBackColor;

                    using (SolidBrush brush = new SolidBrush(color))
                    {
                        e.Graphics.FillRectangle(brush, rc);
                    }
                }
            }
        }

        #endregion
    }
}
