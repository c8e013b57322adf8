/*
 * Builds a borderless dark window where a card key is entered and sent to a claim call on a worker
 * thread, with the result shown through one of six outcome states. PaintOutcome is the one place
 * that maps an outcome to visibility, texts, the step indicator and the progress bar. RunClaim
 * drives it, and Report feeds progress into it only while the state is Working. A successful claim
 * switches to a full-window completion overlay and a ten-second auto-close timer. Connection and
 * environment checks run alongside on background tasks, each behind its own busy flag, and all
 * background work shares one cancellation source that is cancelled when the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace ClientClaimer
{
    internal sealed class MainWindow : Form
    {
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wparam, IntPtr lparam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wparam, string lparam);
        /// <summary>
        /// Canvas is also the background of the key field and the completion overlay, so those
        /// areas blend into the form.
        /// </summary>
        public static readonly Color Ink = Color.FromArgb(242,245,248), Muted=Color.FromArgb(185,190,197), Blue=Color.FromArgb(127,193,255); private static readonly Color Canvas=Color.FromArgb(32,32,32);
        /// <summary>
        /// The label is added to parent before it is returned, so callers only adjust extras such
        /// as alignment; with AutoEllipsis off, overlong text is clipped instead of shortened.
        /// </summary>
        private static Label TextAt(Control parent,string text,int x,int y,int w,int h,float size,Color color,bool bold)
        {var l=new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),ForeColor=color,BackColor=Color.Transparent,Font=new Font("Microsoft YaHei UI",size,bold?FontStyle.Bold:FontStyle.Regular),AutoEllipsis=false};parent.Controls.Add(l);return l;}
        /// <summary>
        /// Primary buttons are ActionButton instances filled Blue with dark text and no border; the
        /// others are plain buttons with a one-pixel grey border. UseVisualStyleBackColor is turned
        /// off so the chosen BackColor is actually drawn.
        /// </summary>
        private static Button ButtonAt(Control parent,string text,int x,int y,int w,int h,bool primary)
        {var b=primary?new ActionButton{Text=text}:new Button{Text=text};b.Location=new Point(x,y);b.Size=new Size(w,h);b.FlatStyle=FlatStyle.Flat;b.BackColor=primary?Blue:Color.FromArgb(39,39,39);b.ForeColor=primary?Color.FromArgb(16,37,54):Ink;b.Cursor=Cursors.Hand;b.Font=new Font("Microsoft YaHei UI",10,FontStyle.Bold);b.UseVisualStyleBackColor=false;b.FlatAppearance.BorderSize=primary?0:1;b.FlatAppearance.BorderColor=Color.FromArgb(70,70,70);b.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(159,209,255):Color.FromArgb(54,54,54);parent.Controls.Add(b);return b;}
        private readonly TextBox card=new TextBox(); private readonly string desktopPath=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        /// <summary>
        /// The claim, connection and environment tasks all take this source's token; OnFormClosed
        /// cancels it, and results that arrive after that are dropped.
        /// </summary>
        private readonly Label resultTitle, resultText, identity, statePill; private readonly Button claim,renewal; private readonly CancellationTokenSource cancellation=new CancellationTokenSource();
        /// <summary>
        /// claimedNumber stays null until a claim succeeds; PaintOutcome then shows it in the
        /// identity line instead of the default text.
        /// </summary>
        private string claimedNumber; private readonly Panel completionOverlay=new Panel(); private readonly Label bigCountdown; private readonly StepBar steps=new StepBar(); private readonly ProgressBar progress=new ProgressBar();
        /// <summary>
        /// closeTimer.Enabled doubles as the flag that a claim has finished, blocking RunClaim and
        /// keeping input locked. The 100 ms tick reads closeWatch, so the countdown follows real
        /// elapsed time and not the number of ticks. outcome records the last painted state for
        /// Report.
        /// </summary>
        private readonly System.Windows.Forms.Timer closeTimer=new System.Windows.Forms.Timer{Interval=100}; private readonly Stopwatch closeWatch=new Stopwatch(); private bool busy; private Outcome outcome;
        private readonly Label secureStatus,aceStatus,checkedStatus; private readonly Button refreshEnvironment;
        /// <summary>
        /// connectionTimer repeats the connection check every 30 seconds; the two busy flags stop a
        /// new check from starting while the previous one is still running.
        /// </summary>
        private readonly Label connectionStatus; private readonly System.Windows.Forms.Timer connectionTimer=new System.Windows.Forms.Timer{Interval=30000}; private bool connectionBusy; private bool environmentBusy;
        /// <summary>
        /// When true, the Shown handler starts neither the timer nor the initial checks;
        /// RenderEnvironment sets it.
        /// </summary>
        public bool SuppressEnvironmentScan;
        public MainWindow()
        {
            // Every position below is in absolute pixels for an 880×760 client area; Dpi scaling
            // against a 96 DPI base enlarges them together on denser displays.
            Text="专属客户端领取器";Font=new Font("Microsoft YaHei UI",9F);BackColor=Canvas;ClientSize=new Size(880,760);
            FormBorderStyle=FormBorderStyle.None;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
            AutoScaleMode=AutoScaleMode.Dpi;AutoScaleDimensions=new SizeF(96F,96F);
            // The name WindowChrome is what PaintOutcome matches to keep this bar visible while
            // the completion overlay hides everything else.
            var top=new Surface{Name="WindowChrome",Location=Point.Empty,Size=new Size(880,44)};Controls.Add(top);
            var titleLabel=TextAt(top,"专属客户端领取器",22,14,680,22,9,Muted,false);
            MouseEventHandler drag=(s,e)=>{if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,(IntPtr)2,IntPtr.Zero);}};
            // The handler is attached to the title label too, because the 680-pixel label covers
            // most of the bar and would otherwise take the mouse press itself.
            top.MouseDown+=drag;titleLabel.MouseDown+=drag;
            var minimize=ButtonAt(top,"−",778,1,48,41,false);minimize.FlatAppearance.BorderSize=0;minimize.AccessibleName="最小化";minimize.Click+=(s,e)=>WindowState=FormWindowState.Minimized;
            var closeX=ButtonAt(top,"×",828,1,50,41,false);closeX.FlatAppearance.BorderSize=0;closeX.AccessibleName="关闭";closeX.FlatAppearance.MouseOverBackColor=Color.FromArgb(151,48,48);closeX.Click+=(s,e)=>Close();
            connectionStatus=TextAt(this,"●  正在连接",684,67,156,24,9,Muted,false);connectionStatus.TextAlign=ContentAlignment.TopRight;
            var left=new Panel{BackColor=Canvas,Location=new Point(1,104),Size=new Size(244,460)};Controls.Add(left);
            TextAt(left,"专属于你，\n一步领取。",28,49,205,88,21,Ink,true);TextAt(left,"输入卡密，\n将专属客户端保存到桌面。",28,157,208,68,10,Muted,false);
            TextAt(left,"01",28,259,32,24,9,Blue,true);TextAt(left,"验证卡密",70,257,150,24,9,Muted,false);
            TextAt(left,"02",28,298,32,24,9,Blue,true);TextAt(left,"保存桌面",70,296,150,24,9,Muted,false);
            steps.Location=new Point(12,263);steps.Size=new Size(10,49);left.Controls.Add(steps);
            var right=new Panel{BackColor=Color.FromArgb(39,39,39),Location=new Point(245,104),Size=new Size(634,460)};Controls.Add(right);
            right.Controls.Add(new Panel{BackColor=Color.FromArgb(66,66,66),Size=new Size(1,460)});
            statePill=TextAt(right,"准备就绪",38,25,555,23,9,Blue,true);
            resultTitle=TextAt(right,"领取你的客户端",38,54,558,40,21,Ink,true);
            resultText=TextAt(right,"只需卡密，其余交给我们。",38,102,555,70,10,Muted,false);
            TextAt(right,"卡密",38,176,190,24,10,Ink,true);
            var field=new Surface{BackColor=Canvas,Location=new Point(38,204),Size=new Size(558,54)};
            right.Controls.Add(field);
            field.Controls.Add(new Panel{BackColor=Blue,Location=new Point(1,52),Size=new Size(556,2)});
            TextAt(field,"◇",13,15,27,28,14,Muted,false);
            // MaxLength caps the key at 128 characters.
            card.Location=new Point(44,16);card.Size=new Size(499,27);card.Font=new Font("Microsoft YaHei UI",11);card.BorderStyle=BorderStyle.None;card.BackColor=Canvas;card.ForeColor=Ink;card.MaxLength=128;card.AccessibleName="卡密";
            field.Controls.Add(card);
            // This waits for HandleCreated because the message needs the text box's real window
            // handle; the string overload passes the prompt text.
            card.HandleCreated+=(s,e)=>SendMessage(card.Handle,0x1501,(IntPtr)1,"请输入卡密");
            TextAt(right,"▣  保存到桌面",38,277,300,26,9,Muted,false);
            TextAt(right,"默认位置",466,277,130,26,9,Muted,false).TextAlign=ContentAlignment.TopRight;
            progress.Location=new Point(38,369);progress.Size=new Size(558,4);right.Controls.Add(progress);
            // Because AcceptButton is set, Enter in the key field also runs RunClaim, which keeps
            // its own guards against repeated runs.
            claim=ButtonAt(right,"领取客户端",38,313,558,56,true);claim.TextAlign=ContentAlignment.MiddleLeft;claim.Padding=new Padding(16,0,0,0);claim.Click+=async(s,e)=>await RunClaim();AcceptButton=claim;
            identity=TextAt(right,"✓  专属编号固定 · 后续更新沿用",38,392,558,24,9,Muted,false);identity.TextAlign=ContentAlignment.MiddleCenter;
            // PaintOutcome shows this button only for Bound and Expired; if the browser cannot be
            // started, a message box shows the address instead.
            renewal=ButtonAt(right,"去网站兑换",38,419,558,32,false);renewal.Visible=false;
            renewal.Click+=(s,e)=>{try{Process.Start("https://redeem-portal.example/redeem");}catch{MessageBox.Show(this,"请在浏览器打开 https://redeem-portal.example/redeem","前往兑换");}};
            // seconds = ceil(10 − elapsed), clamped at 0. For example, 3.2 s elapsed gives
            // ceil(6.8) = 7 and 9.95 s still gives 1, while 10.05 s gives 0, which stops the timer
            // and closes the form.
            closeTimer.Tick+=(s,e)=>{int seconds=Math.Max(0,(int)Math.Ceiling(10-closeWatch.Elapsed.TotalSeconds));ShowCloseCountdown(seconds);if(seconds==0){closeTimer.Stop();Close();}};
            var check=new Surface{Location=new Point(24,581),Size=new Size(832,112)};Controls.Add(check);
            TextAt(check,"本机环境检测",18,12,210,25,10,Ink,true);refreshEnvironment=ButtonAt(check,"重新检测",714,9,100,28,false);
            secureStatus=TextAt(check,"安全启动：等待检测",18,45,310,27,10,Muted,true);aceStatus=TextAt(check,"ACE 驱动：等待检测",345,45,466,27,10,Muted,true);
            checkedStatus=TextAt(check,"仅查询状态，不修改系统或驱动。",18,81,795,22,9,Muted,false);
            refreshEnvironment.Click+=async(s,e)=>await RefreshEnvironment();
            connectionTimer.Tick+=async(s,e)=>await RefreshConnection();
            // Focus goes to the key field first. Unless scans are suppressed, the periodic timer
            // starts and both checks run at the same time.
            Shown+=async(s,e)=>{card.Select();if(!SuppressEnvironmentScan){connectionTimer.Start();await Task.WhenAll(RefreshConnection(),RefreshEnvironment());}};
            var footer=new Surface{Location=new Point(0,712),Size=new Size(880,48)};Controls.Add(footer);
            TextAt(footer,"ⓘ  使用完必须关闭此程序",28,15,450,24,9,Muted,false);
            TextAt(footer,"专属领取 · 固定编号",592,15,260,24,9,Muted,false).TextAlign=ContentAlignment.TopRight;
            // The overlay covers everything below the 44-pixel bar and stays hidden until the
            // Complete state.
            completionOverlay.Location=new Point(0,44);completionOverlay.Size=new Size(880,716);completionOverlay.BackColor=Canvas;completionOverlay.Visible=false;Controls.Add(completionOverlay);
            var completionCard=new Surface{Location=new Point(140,106),Size=new Size(600,460)};completionOverlay.Controls.Add(completionCard);
            TextAt(completionCard,"客户端下载完成",30,23,540,25,10,Muted,false).TextAlign=ContentAlignment.MiddleCenter;
            TextAt(completionCard,"✓",250,58,100,65,34,Color.FromArgb(113,215,176),true).TextAlign=ContentAlignment.MiddleCenter;
            TextAt(completionCard,"已下载到桌面",30,133,540,48,26,Ink,true).TextAlign=ContentAlignment.MiddleCenter;
            bigCountdown=TextAt(completionCard,"10",100,195,400,118,72,Blue,true);bigCountdown.TextAlign=ContentAlignment.MiddleCenter;
            TextAt(completionCard,"秒后自动关闭领取器",30,327,540,36,16,Ink,false).TextAlign=ContentAlignment.MiddleCenter;
            TextAt(completionCard,"无需其他操作，请等待倒计时结束。",30,393,540,30,11,Muted,false).TextAlign=ContentAlignment.MiddleCenter;
            // The first paint fills in the Ready texts and resets the steps, the progress bar and
            // the identity line.
            card.Text="";PaintOutcome(Outcome.Ready);
        }
        /// <summary>
        /// Secure-boot text turns orange when SecureKnown is false, and the ACE line turns green
        /// only when AceConfirmed is true. The timestamp uses local time.
        /// </summary>
        private void ApplyEnvironment(EnvironmentReport report)
        {
            secureStatus.Text="安全启动："+report.SecureBoot;aceStatus.Text="ACE 驱动："+report.Ace;
            secureStatus.ForeColor=report.SecureKnown?Ink:Color.FromArgb(237,188,102);aceStatus.ForeColor=report.AceConfirmed?Color.FromArgb(113,215,176):Ink;
            checkedStatus.Text="检测于 "+DateTime.Now.ToString("HH:mm:ss")+" · 结果仅代表当前状态，可在启动游戏后重新检测。";
        }
        private void ApplyConnection(bool connected)
        {
            connectionStatus.Text=connected?"●  连接成功":"●  连接失败";
            connectionStatus.ForeColor=connected?Color.FromArgb(113,215,176):Color.FromArgb(255,145,145);
        }
        /// <summary>
        /// Follows the same pattern as RefreshEnvironment: it returns at once if a check is already
        /// running or the form is gone, so timer ticks during a slow check are skipped. The result
        /// is applied only if the form is alive and not cancelled, and the busy flag is cleared in
        /// finally.
        /// </summary>
        private async Task RefreshConnection()
        {
            if(connectionBusy||IsDisposed)return;connectionBusy=true;
            connectionStatus.Text="●  正在连接";connectionStatus.ForeColor=Muted;
            try{bool connected=await Task.Run(ConnectionIsAvailable);if(!IsDisposed&&!cancellation.IsCancellationRequested)ApplyConnection(connected);}
            catch(OperationCanceledException){}finally{connectionBusy=false;}
        }
        /// <summary>
        /// The refresh button stays disabled for the whole scan and is re-enabled in finally unless
        /// the form has been disposed.
        /// </summary>
        private async Task RefreshEnvironment()
        {
            if(environmentBusy||IsDisposed)return;
            environmentBusy=true;refreshEnvironment.Enabled=false;
            secureStatus.Text="安全启动：正在检测…";aceStatus.Text="ACE 驱动：正在检测…";checkedStatus.Text="正在读取 Windows 状态与驱动签名，最长等待 30 秒。";
            try{var report=await Task.Run(ReadEnvironment);if(!IsDisposed&&!cancellation.IsCancellationRequested)ApplyEnvironment(report);}
            catch(OperationCanceledException){}finally{environmentBusy=false;if(!IsDisposed)refreshEnvironment.Enabled=true;}
        }
        /// <summary>
        /// Both worker methods use the shared token, so closing the window cancels a running check.
        /// </summary>
        private bool ConnectionIsAvailable(){return new ClaimClient().CheckConnection(cancellation.Token);}
        private EnvironmentReport ReadEnvironment(){return EnvironmentCheck.Read(cancellation.Token);}
        /// <summary>
        /// Runs both checks on the calling thread with no cancellation. The suppress flag is set
        /// before RenderStates shows the form, so the Shown handler adds no background checks.
        /// </summary>
        public void RenderEnvironment(string directory)
        {
            SuppressEnvironmentScan=true;
            ApplyEnvironment(EnvironmentCheck.Read(CancellationToken.None));
            ApplyConnection(new ClaimClient().CheckConnection(CancellationToken.None));
            RenderStates(directory);
        }
        /// <summary>
        /// Complete hides every form-level control except the overlay and the WindowChrome bar; any
        /// other state shows them all again. Working keeps the current step stage so Report's
        /// progress survives, Complete sets it to 2 and the rest set -1. The pill and title colours
        /// are reset on each call because Invalid turns the pill red.
        /// </summary>
        private void PaintOutcome(Outcome value)
        {foreach(Control c in Controls)if(c!=completionOverlay)c.Visible=value!=Outcome.Complete||c.Name=="WindowChrome";completionOverlay.Visible=value==Outcome.Complete;if(completionOverlay.Visible)completionOverlay.BringToFront();outcome=value;steps.Stage=value==Outcome.Complete?2:value==Outcome.Working?steps.Stage:-1;steps.Invalidate();progress.Value=value==Outcome.Complete?100:0;progress.Visible=value==Outcome.Working;statePill.ForeColor=Blue;resultTitle.ForeColor=Ink;renewal.Visible=value==Outcome.Bound||value==Outcome.Expired;identity.Text=string.IsNullOrEmpty(claimedNumber)?"✓  专属编号固定 · 后续更新沿用":"专属编号："+claimedNumber;claim.Text=value==Outcome.Invalid?"重试":"领取客户端";
        // Bound, Expired and Invalid change only the pill and the title and leave resultText as it
        // was; RunClaim and RenderStates write the body text after this call.
        switch(value){case Outcome.Ready:statePill.Text="准备就绪";resultTitle.Text="领取你的客户端";resultText.Text="只需卡密，其余交给我们。";break;case Outcome.Working:statePill.Text="正在领取";resultTitle.Text="正在核对领取信息";resultText.Text="请保持网络连接。成功后按网站规定等待再次领取；下载失败可重试。";break;case Outcome.Complete:statePill.Text="领取完成";resultTitle.Text="已下载到桌面";ShowCloseCountdown(10);break;case Outcome.Bound:statePill.Text="本机已有登记";resultTitle.Text="请继续使用原客户端";break;case Outcome.Expired:statePill.Text="原卡已过期";resultTitle.Text="续期后继续使用";break;case Outcome.Invalid:statePill.Text="领取未完成";statePill.ForeColor=Color.FromArgb(255,145,145);resultTitle.Text="下载未完成";break;}}
        /// <summary>
        /// Writes both resultText, which sits behind the overlay, and the large overlay number.
        /// </summary>
        private void ShowCloseCountdown(int seconds){resultText.Text="文件已完成完整性校验。\n\n"+seconds+" 秒后自动关闭领取器。";bigCountdown.Text=seconds.ToString();}
        /// <summary>
        /// Update repaints the overlay immediately. Restart sets closeWatch back to zero, so the
        /// first tick shows 10.
        /// </summary>
        private void StartAutoClose(){claim.Enabled=false;card.ReadOnly=true;claim.Text="领取完成";completionOverlay.Update();closeWatch.Restart();closeTimer.Start();}
        /// <summary>
        /// Cancelling first lets pending checks and claims discard their results before the timers
        /// are stopped and disposed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {cancellation.Cancel();connectionTimer.Stop();connectionTimer.Dispose();closeTimer.Stop();closeTimer.Dispose();base.OnFormClosed(e);}
        /// <summary>
        /// Ignored while a claim is running or once the auto-close countdown has started.
        /// </summary>
        private async Task RunClaim()
        {if(busy||closeTimer.Enabled)return;
        string input=card.Text.Trim();
        // A key that is empty after trimming never reaches the network; the Invalid paint is
        // followed by a prompt-specific title and text.
        if(string.IsNullOrEmpty(input)){PaintOutcome(Outcome.Invalid);resultTitle.Text="请输入卡密";resultText.Text="输入购买的卡密后，再点击领取。";return;}
        busy=true;claim.Enabled=false;card.ReadOnly=true;
        // Failure codes map to states: DEVICE_ALREADY_CLAIMED becomes Bound, CARD_EXPIRED or
        // CARD_EXPIRED_REDEEM_ONLY becomes Expired, and any other code becomes Invalid, with the
        // failure message as the body. DOWNLOAD_COOLDOWN stays Invalid but gets its own pill and
        // title. Cancellation is silent, and any other exception shows a generic retry text.
        // finally unlocks input only if the countdown is not running.
        try
        {PaintOutcome(Outcome.Working);var reports=new Progress<ClaimProgress>(Report);
        ClaimResult result=await Task.Run(()=>new ClaimClient().Receive(input,reports,cancellation.Token));
        // claimedNumber is set before painting so the identity line shows the new number.
        if(IsDisposed)return;claimedNumber=result.Number;PaintOutcome(Outcome.Complete);StartAutoClose();}
        catch(OperationCanceledException){}
        catch(ClaimFailure failure){if(IsDisposed)return;var state=failure.Code=="DEVICE_ALREADY_CLAIMED"?Outcome.Bound:failure.Code=="CARD_EXPIRED"||failure.Code=="CARD_EXPIRED_REDEEM_ONLY"?Outcome.Expired:Outcome.Invalid;PaintOutcome(state);resultText.Text=failure.Message;if(failure.Code=="DOWNLOAD_COOLDOWN"){statePill.Text="领取间隔未结束";resultTitle.Text="暂时无法再次领取";}}
        catch{if(!IsDisposed){PaintOutcome(Outcome.Invalid);resultText.Text="领取暂未完成，请重试或联系管理员。";}}
        finally{busy=false;if(!IsDisposed){claim.Enabled=!closeTimer.Enabled;card.ReadOnly=closeTimer.Enabled;}}}
        /// <summary>
        /// Progress that arrives after the state has left Working is ignored, so a late report
        /// cannot overwrite a completed or failed screen.
        /// </summary>
        private void Report(ClaimProgress p){if(IsDisposed||outcome!=Outcome.Working)return;steps.Stage=p.Stage;steps.Invalidate();progress.Value=p.Percent;resultTitle.Text=p.Message;}
        /// <summary>
        /// Shows the form invisibly with zero opacity and no taskbar entry, then paints each of the
        /// six outcomes in turn. Each state is saved as a PNG named after the lowercase outcome,
        /// such as bound.png. Sample body texts are added for Bound, Expired and Invalid because
        /// PaintOutcome leaves those empty. DoEvents lets layout and painting run before
        /// DrawToBitmap captures the whole window.
        /// </summary>
        public void RenderStates(string directory)
        {Directory.CreateDirectory(directory);ShowInTaskbar=false;Opacity=0;Show();Application.DoEvents();foreach(Outcome v in new[]{Outcome.Ready,Outcome.Complete,Outcome.Bound,Outcome.Expired,Outcome.Invalid,Outcome.Working}){PaintOutcome(v);Application.DoEvents();if(v==Outcome.Bound)resultText.Text="本机已绑定其他卡密，请继续使用原卡和原客户端。";if(v==Outcome.Expired)resultText.Text="原卡已过期，请前往网站兑换续期后继续使用。";if(v==Outcome.Invalid)resultText.Text="文件未能保存到桌面。请检查网络、桌面写入权限和安全软件提示后重试。";using(var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(Point.Empty,Size));bitmap.Save(Path.Combine(directory,v.ToString().ToLowerInvariant()+".png"));}}Hide();}
    }
}
