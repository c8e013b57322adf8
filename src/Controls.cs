using System.Drawing;
using System.Windows.Forms;

namespace ClientClaimer {
  /// <summary>The raised panel of the title strip, the card field, the environment section, the footer and the completion card.</summary>
  internal sealed class Surface : Panel {
    public Surface() { BackColor=Color.FromArgb(39,39,39); }
  }

  /// <summary>
  /// Markers beside the left panel's steps "01 验证卡密" and "02 保存桌面". Stage -1 marks none;
  /// 0 and 1 mark the card check as current; 2 marks it done and saving as current.
  /// </summary>
  internal sealed class StepBar : Control {
    public int Stage=-1;
    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      int current=Stage<0 ? -1 : Stage<2 ? 0 : 1, x=Width/2, gap=Height-Width;
      using(var line=new Pen(Color.FromArgb(70,70,70),2)) e.Graphics.DrawLine(line,x,Width,x,gap);
      for(int step=0; step<2; step++) {
        var marker=new Rectangle(1,1+step*gap,Width-3,Width-3);
        Color color=step<current ? Color.FromArgb(113,215,176) : step==current ? MainWindow.Blue : Color.FromArgb(70,70,70);
        using(var brush=new SolidBrush(color)) e.Graphics.FillEllipse(brush,marker);
      }
    }
  }

  /// <summary>The primary button. While disabled it keeps its face and draws its text in ForeColor, not in grey.</summary>
  internal sealed class ActionButton : Button {
    protected override void OnPaint(PaintEventArgs e) {
      if(Enabled) { base.OnPaint(e); return; }
      e.Graphics.Clear(BackColor);
      var flags=TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
        ((TextAlign & (ContentAlignment.TopLeft|ContentAlignment.MiddleLeft|ContentAlignment.BottomLeft))!=0 ? TextFormatFlags.Left
        : (TextAlign & (ContentAlignment.TopRight|ContentAlignment.MiddleRight|ContentAlignment.BottomRight))!=0 ? TextFormatFlags.Right : TextFormatFlags.HorizontalCenter);
      var area=new Rectangle(Padding.Left,Padding.Top,Width-Padding.Horizontal,Height-Padding.Vertical);
      TextRenderer.DrawText(e.Graphics,Text,Font,area,ForeColor,flags);
    }
  }
}
