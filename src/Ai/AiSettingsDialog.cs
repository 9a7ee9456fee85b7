/*
 * Edits the AI service settings in a fixed-size modal dialog. The constructor sets window options
 * and hands BuildUi to DialogKit.BuildBeforeShow, and BuildUi fills the controls from the loaded
 * AiConfig. Both Save and the connection test go through ReadUi, which builds a fresh AiConfig
 * from the controls and carries over the profile data of the loaded one. OnSave validates, writes
 * and closes with OK. OnTest sends a tiny request on a background thread, and ShowTestResult posts
 * the outcome back to the UI thread. ShowMsg drives the single status label that all of these
 * share.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using NoteMark.Util;

namespace NoteMark.Ai
{
    /// <summary>AI 配置对话框：服务地址 / 模型 / Key / 参数，含「测试连接」。</summary>
    public sealed class AiSettingsDialog : Form
    {
        /// <summary>
        /// The loaded config. It is never null after the constructor, and its profile fields are
        /// copied into every ReadUi result.
        /// </summary>
        private readonly AiConfig _cfg;
        private readonly TextBox _txtBaseUrl = new TextBox();
        private readonly TextBox _txtModel = new TextBox();
        private readonly TextBox _txtKey = new TextBox();
        private readonly NumericUpDown _numTemp = new NumericUpDown();
        private readonly NumericUpDown _numTokens = new NumericUpDown();
        private readonly NumericUpDown _numTimeout = new NumericUpDown();
        private readonly Label _lblMsg = new Label();
        /// <summary>
        /// Assigned in BuildUi. It is disabled while a test runs and re-enabled by ShowTestResult.
        /// </summary>
        private Button _btnTest;

        /// <summary>
        /// The parameterless form edits whatever AiConfig.Load returns.
        /// </summary>
        public AiSettingsDialog() : this(AiConfig.Load()) { }

        public AiSettingsDialog(AiConfig cfg)
        {
            // A null argument falls back to a new AiConfig with its own defaults.
            _cfg = cfg ?? new AiConfig();
            Text = "NoteMark AI 配置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = DialogKit.FontBase;
            AutoScaleMode = AutoScaleMode.None;
            var ico = DialogKit.BrandIcon;
            // Copies the brand icon at its own size. The form keeps its default icon when none is
            // available.
            if (ico != null) Icon = new Icon(ico, ico.Size);
            // The dialog opens above other windows. OnShown clears this again.
            TopMost = true;
            DialogKit.BuildBeforeShow(this, BuildUi);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The handle is read before the base close handling runs, so ForgetDpi receives the
            // value the form had while it was open.
            var handle = Handle;
            base.OnFormClosed(e);
            DialogKit.ForgetDpi(handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Posted with BeginInvoke so it runs after Shown completes. The dialog comes up on top
            // once, then stops being topmost and takes focus.
            BeginInvoke(new Action(() => { TopMost = false; Activate(); }));
        }

        private void BuildUi()
        {
            SuspendLayout();
            // Width is 540 Px units, capped at the working-area width minus 24 so the dialog still
            // fits on narrow screens.
            int W = Math.Min(DialogKit.Px(this, 540), DialogKit.WorkingArea(this).Width - DialogKit.Px(this, 24));
            int pad = DialogKit.Px(this, 20);
            int contentW = W - pad * 2;

            Controls.Add(DialogKit.Header(this, W, "AI 配置"));
            // y is the running top edge for the next row. It starts below the header, at 64 + 16
            // units.
            int y = DialogKit.Px(this, 64) + DialogKit.Px(this, 16);

            _txtBaseUrl.Text = _cfg.BaseUrl ?? "";
            y = AddTextField("服务地址", _txtBaseUrl, "OpenAI 兼容地址，例如 https://api.deepseek.com/v1；本地 Ollama 用 http://localhost:11434/v1", y, W, pad);
            // 预设：填入 DeepSeek
            int presetH = DialogKit.Px(this, 28);
            // The preset buttons only fill the text boxes. Nothing is persisted until Save.
            var btnPreset = DialogKit.GhostButton("填入 DeepSeek 预设", new Size(DialogKit.Px(this, 150), presetH));
            btnPreset.Location = new Point(pad, y);
            btnPreset.Click += (s, e) =>
            {
                _txtBaseUrl.Text = "https://api.deepseek.com/v1";
                _txtModel.Text = "deepseek-chat";
                ShowMsg("已填入 DeepSeek 预设，填写 API Key 后点「保存」即可", false);
            };
            Controls.Add(btnPreset);
            var btnOllama = DialogKit.GhostButton("填入本地 Ollama", new Size(DialogKit.Px(this, 150), presetH));
            btnOllama.Location = new Point(pad + btnPreset.Width + DialogKit.Px(this, 8), y);
            // This preset changes only the address and leaves the model and key as typed.
            btnOllama.Click += (s, e) =>
            {
                _txtBaseUrl.Text = "http://localhost:11434/v1";
                ShowMsg("已填入 Ollama 地址，请填写本地模型名（如 llama3.1）后保存；API Key 留空", false);
            };
            Controls.Add(btnOllama);
            y += presetH + DialogKit.Px(this, 6);

            _txtModel.Text = _cfg.Model ?? "";
            y = AddTextField("模型", _txtModel, "例如 deepseek-chat、gpt-4o-mini、qwen-plus；Ollama 填本地模型名", y, W, pad);

            _txtKey.Text = _cfg.ApiKey ?? "";
            // Masks the key on screen.
            _txtKey.UseSystemPasswordChar = true;
            y = AddTextField("API Key", _txtKey, "仅保存在本机，使用当前用户 DPAPI 加密；本地 Ollama 可留空", y, W, pad);

            // 生成参数三列
            Controls.Add(DialogKit.Section(this, "生成参数", pad, y));
            y += DialogKit.FontSection.Height + DialogKit.Px(this, 7);
            int gap = DialogKit.Px(this, 8);
            // Three equal columns with two gaps. With W 540, pad 20 and gap 8, contentW is 500 and
            // colW is (500 − 16) / 3 = 161.
            int colW = (contentW - gap * 2) / 3;
            int y1 = AddParam("温度", _numTemp, pad, y, colW);
            int y2 = AddParam("最大 Tokens", _numTokens, pad + colW + gap, y, colW);
            int y3 = AddParam("超时（秒）", _numTimeout, pad + (colW + gap) * 2, y, colW);
            // The next row starts below the tallest of the three columns.
            y = Math.Max(Math.Max(y1, y2), y3) + DialogKit.Px(this, 14);

            // Ranges are set before Value because NumericUpDown throws ArgumentOutOfRangeException
            // for a value outside Minimum–Maximum. Clamp pulls stored values into range, so
            // MaxTokens 100 shows as 256 and 10000 as 8192.
            _numTemp.DecimalPlaces = 2;
            _numTemp.Increment = 0.05M;
            _numTemp.Minimum = 0M;
            _numTemp.Maximum = 2M;
            _numTemp.Value = Clamp((decimal)_cfg.Temperature, 0M, 2M);
            _numTokens.Minimum = 256;
            _numTokens.Maximum = 8192;
            _numTokens.Increment = 256;
            _numTokens.Value = Clamp(_cfg.MaxTokens, 256M, 8192M);
            _numTimeout.Minimum = 10;
            _numTimeout.Maximum = 300;
            _numTimeout.Increment = 5;
            _numTimeout.Value = Clamp(_cfg.TimeoutSeconds, 10M, 300M);

            // 按钮行
            int btnH = DialogKit.Px(this, 34);
            int btnW = DialogKit.Px(this, 100);
            int cancelW = DialogKit.Px(this, 88);
            _btnTest = DialogKit.GhostButton("测试连接", new Size(DialogKit.Px(this, 120), btnH));
            _btnTest.Location = new Point(pad, y);
            _btnTest.Click += OnTest;
            Controls.Add(_btnTest);

            var btnSave = DialogKit.PrimaryButton("保存", new Size(btnW, btnH));
            // Save is right-aligned, and Cancel sits one gap to its left.
            btnSave.Location = new Point(W - pad - btnW, y);
            btnSave.Click += OnSave;
            Controls.Add(btnSave);
            var btnCancel = DialogKit.GhostButton("取消", new Size(cancelW, btnH));
            // Cancel has no click handler. Its DialogResult closes the modal dialog without
            // saving.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(btnSave.Left - gap - cancelW, y);
            Controls.Add(btnCancel);
            // Enter triggers OnSave, and Esc acts as Cancel.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            y += btnH + DialogKit.Px(this, 8);
            _lblMsg.AutoSize = false;
            // Mnemonics are off so an '&' inside an exception message is shown literally.
            _lblMsg.UseMnemonic = false;
            _lblMsg.Font = DialogKit.FontBase;
            _lblMsg.ForeColor = DialogKit.TextGray;
            // Three lines tall, so longer errors wrap instead of being cut off.
            _lblMsg.Size = new Size(contentW, DialogKit.FontBase.Height * 3);
            _lblMsg.Location = new Point(pad, y);
            Controls.Add(_lblMsg);

            // Height ends at the status label plus bottom padding.
            ClientSize = new Size(W, _lblMsg.Bottom + pad);
            DialogKit.FitToScreen(this);
            ResumeLayout();
        }

        /// <summary>
        /// Adds a section title, a full-width box and a hint label sized to its wrapped text. It
        /// returns the y below the hint plus 12 units so calls can be chained.
        /// </summary>
        private int AddTextField(string section, TextBox box, string hint, int y, int width, int pad)
        {
            Controls.Add(DialogKit.Section(this, section, pad, y));
            y += DialogKit.FontSection.Height + DialogKit.Px(this, 7);
            box.Font = DialogKit.FontInput;
            box.Location = new Point(pad, y);
            box.Size = new Size(width - pad * 2, box.PreferredHeight);
            Controls.Add(box);
            y = box.Bottom + DialogKit.Px(this, 5);
            int hw = width - pad * 2;
            int hh = DialogKit.TextHeight(hint, DialogKit.FontBase, hw);
            var l = DialogKit.WrappedLabel(hint, DialogKit.FontBase, DialogKit.TextGray, hw, hh);
            l.Location = new Point(pad, y);
            Controls.Add(l);
            return l.Bottom + DialogKit.Px(this, 12);
        }

        /// <summary>
        /// Places a caption above the spinner at x. It returns the spinner's bottom and leaves the
        /// spacing to the caller.
        /// </summary>
        private int AddParam(string label, NumericUpDown ctl, int x, int y, int w)
        {
            var l = new Label { Text = label, AutoSize = true, Font = DialogKit.FontBase, ForeColor = DialogKit.TextGray, Location = new Point(x, y) };
            Controls.Add(l);
            ctl.Font = DialogKit.FontInput;
            ctl.Location = new Point(x, l.Bottom + DialogKit.Px(this, 4));
            ctl.Size = new Size(w, Math.Max(DialogKit.Px(this, 24), ctl.PreferredHeight));
            Controls.Add(ctl);
            return ctl.Bottom;
        }

        /// <summary>
        /// Inclusive bounds: values equal to min or max are returned unchanged.
        /// </summary>
        private static decimal Clamp(decimal v, decimal min, decimal max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Text fields are trimmed, so whitespace-only input reaches the checks in OnSave and
        /// IsConfigured as empty.
        /// </summary>
        private AiConfig ReadUi()
        {
            // 沿用当前加载到 UI 的档位表/命名档位，只回写标量：否则「测试连接」
            // 会把档位表清为空，「保存」又会把只有一个 Default 的档位表写回并删掉其他档位。
            var c = new AiConfig
            {
                BaseUrl = _txtBaseUrl.Text.Trim(),
                Model = _txtModel.Text.Trim(),
                ApiKey = _txtKey.Text.Trim(),
                Temperature = (double)_numTemp.Value,
                MaxTokens = (int)_numTokens.Value,
                TimeoutSeconds = (int)_numTimeout.Value
            };
            if (_cfg != null)
            {
                c.ProfileName = _cfg.ProfileName;
                c.FastProfile = _cfg.FastProfile;
                c.DeepProfile = _cfg.DeepProfile;
                // The Profiles list is copied into a new list, while NamedProfiles is passed on as
                // the same dictionary.
                c.Profiles = new System.Collections.Generic.List<string>(_cfg.Profiles ?? new System.Collections.Generic.List<string>());
                c.NamedProfiles = _cfg.NamedProfiles ?? new System.Collections.Generic.Dictionary<string, AiConfig>();
            }
            return c;
        }

        private void OnSave(object sender, EventArgs e)
        {
            var c = ReadUi();
            if (!Uri.IsWellFormedUriString(c.BaseUrl, UriKind.Absolute)
                || !(c.BaseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || c.BaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                ShowMsg("服务地址必须是完整的 http(s) 地址", true);
                return;
            }
            // Checked only after the address passes, so at most one error message is shown per
            // click.
            if (String.IsNullOrWhiteSpace(c.Model))
            {
                ShowMsg("请填写模型名称", true);
                return;
            }
            try
            {
                // If Save throws, the catch below shows the message and the dialog stays open for
                // another attempt.
                c.Save();
                Log.Info("AI 配置已保存: {0} / {1}", c.BaseUrl, c.Model);
                // Setting DialogResult on a modally shown form closes it.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "保存 AI 配置失败");
                ShowMsg("保存失败：" + ex.Message, true);
            }
        }

        private void OnTest(object sender, EventArgs e)
        {
            var cfg = ReadUi();
            // Nothing is started when the config is not ready, and the button stays enabled.
            if (!cfg.IsConfigured)
            {
                ShowMsg("请先填写服务地址与模型", true);
                return;
            }
            // Disabled so a second click cannot start a parallel test. ShowTestResult re-enables
            // it.
            _btnTest.Enabled = false;
            ShowMsg("正在测试连接…", false);
            // The request runs off the UI thread so the dialog stays responsive. cfg is a snapshot
            // from ReadUi, so edits made meanwhile do not affect the running test.
            var thread = new Thread(() =>
            {
                AiResult result;
                try
                {
                    // 用 custom 动作跑一个极小的请求，验证地址/Key/模型是否可用
                    var probe = AiActionInfo.Find("custom");
                    // No cancellation is passed, so closing the dialog does not stop the request.
                    // ShowTestResult copes with a closed form.
                    result = new AiProvider().Complete(cfg, probe, "连接测试", "只回复 OK", CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // An exception becomes a failed result, so the button is still re-enabled and
                    // the error text is shown.
                    result = new AiResult { Ok = false, Error = ex.Message };
                }
                ShowTestResult(result);
            });
            // A background thread does not keep the process alive after the application exits.
            thread.IsBackground = true;
            thread.Name = "NoteMark.AiTest";
            thread.Start();
        }

        private void ShowTestResult(AiResult result)
        {
            try
            {
                // Runs on the worker thread. It skips posting when the form is gone or never got a
                // handle.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    // Checked again on the UI thread, because the form may have closed between
                    // posting and running.
                    if (IsDisposed) return;
                    _btnTest.Enabled = true;
                    if (result != null && result.Ok)
                        ShowMsg("连接成功（" + result.ElapsedMs + " ms）。注意：测试不会保存设置，请点「保存」后配置才生效。", false);
                    else
                        ShowMsg("连接失败：" + (result != null ? result.Error : "未知错误"), true);
                }));
            }
            catch (Exception ex)
            {
                // BeginInvoke can still throw if the handle is destroyed after the check. The
                // error is logged and not rethrown on the worker thread.
                Log.Error(ex, "更新 AI 测试结果失败");
            }
        }

        private void ShowMsg(string text, bool error)
        {
            // Errors are shown in red, and progress and success messages in the normal gray.
            _lblMsg.ForeColor = error ? Color.Firebrick : DialogKit.TextGray;
            _lblMsg.Text = text;
        }
    }
}
