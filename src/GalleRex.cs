/*
 * Two code-built WPF dialogs. ManualDialog's constructor shows the version and then runs Build,
 * which appends section headings, paragraphs, label/value rows, warnings, a settings-file button,
 * a homepage button and expandable license texts to the XAML-declared Body panel, in call order.
 * MessageDialog can only be created through its static Show (one close button, result ignored) or
 * Ask (true only when the primary button sets the result). Both windows can be dragged by pressing
 * the left mouse button anywhere that does not handle the click itself.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;

/* ====================================================================
   한글 완전 삭제 (GalleRex) — PC의 한컴오피스를 지우고 흔적까지 정리함.
   ==================================================================== */

namespace GalleRex
{
    public partial class ManualDialog : Window
    {
        public ManualDialog()
        {
            InitializeComponent();
            // The version string is shown with a "v" prefix, e.g. "v" + "1.2" gives "v1.2".
            VerText.Text = "v" + AppInfo.Version;
            // Build must run after InitializeComponent, because it fills Body, which exists only
            // once the XAML has been loaded.
            Build();

            // DragMove throws if the left button is no longer down when it runs, so the exception
            // is swallowed to keep a stray click from ending the app.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>
        /// Content order on screen is exactly the order of these calls, and Section reads
        /// Body.Children.Count, so the first heading gets no top margin.
        /// </summary>
        private void Build()
        {
            Section("이 프로그램은");
            Para("PC에 설치된 한컴오피스(한글 2020 · 2022 · 2024 등)를 지우고, 지운 뒤 남은 폴더 · 레지스트리 · 바로가기까지 정리합니다.");
            Row("한컴오피스 전체", "한컴오피스와 한컴 프로그램(ODT 포함), 남은 흔적을 모두 지웁니다.");
            Row("ODT만", "한글 본체는 남기고 ODT(오픈문서) 프로그램과 그 폴더 · 바로가기만 지웁니다.");

            Section("쓰는 순서");
            Para("1. 위쪽 탭에서 [한컴오피스 전체] 또는 [ODT만]을 고릅니다. 고르면 이 PC에서 지울 것을 자동으로 찾습니다.");
            Para("2. [지울 프로그램]에서 남길 것은 체크를 끕니다.");
            Para("3. [선택한 항목 지우기]를 누르고 확인 창에서 내용을 봅니다.");
            Para("4. [지우기 시작]을 누르면 순서대로 진행합니다. 끝나면 결과 창이 뜹니다.");
            Para("5. 결과에 '재부팅 필요'나 '일부만 지움'이 있으면 재부팅한 뒤 한 번 더 실행합니다.");

            Section("지우는 순서");
            Row("1. 서비스 멈추기", "한컴 업데이트 서비스, 지울 폴더 안의 서비스");
            Row("2. 프로그램 끄기", "한글 · 한셀 · 한쇼 · 한워드 · 한PDF · 한글 뷰어 · ODT · 한컴 업데이트(HncUpdate…), 지울 폴더 안에서 실행 중인 프로그램");
            Row("3. 프로그램 지우기", "MSI 설치(한컴오피스)는 msiexec로 확인 창 없이 진행 막대만 보이게(최대 30분), 그 밖은 등록된 삭제 명령을 조용히 실행 (하나당 최대 10분). 삭제 파일이 없어진 깨진 항목은 목록에서만 지움. 삭제 프로그램이 띄우는 알림 창([확인] 등)은 대신 누름 — 재부팅을 묻는 창은 [아니요]");
            Row("4. 시작 프로그램", "작업 관리자 '시작 앱'에 남은 한컴 항목 (예: HncUpdateTray_ODT)");
            Row("5. 레지스트리", "전체: 한컴 설정(HKLM · HKCU의 HNC) / ODT만: 지우지 않음");
            Row("6. 폴더", "전체: Program Files · ProgramData의 HNC, 모든 사용자의 HNC 폴더, 시작 메뉴의 한컴오피스 폴더 / ODT만: HwpODT · HwpODTCtrl 폴더. 사용 중인 파일은 재부팅 때 지워지도록 예약");
            Row("7. 서비스 등록", "지운 폴더 안에 실행 파일이 있던 서비스의 등록");
            Row("8. 바로가기", "시작 메뉴 · 바탕 화면(모든 사용자)에서 한컴 프로그램을 가리키는 바로가기 (ODT만: 이름에 ODT가 있는 것)");

            Section("시험만 하기");
            Para("확인 창에서 [시험만 하기]를 체크하면 아무것도 지우지 않고, 무엇을 지울지만 결과 창과 기록에 남깁니다. 처음 쓰는 PC에서는 먼저 시험해 보세요.");

            Section("업데이트");
            Para("프로그램을 켤 때마다 새 버전이 있는지 확인합니다. 새 버전이 있으면 [지금 업데이트]를 눌러 바로 바꿀 수 있습니다. 위쪽 버전 알약을 누르면 언제든 직접 확인할 수 있습니다. 인터넷이 막힌 PC에서는 조용히 넘어갑니다.");

            Section("기록");
            Para("지우기(또는 시험)를 할 때만 프로그램 옆 logs 폴더에 기록 파일이 생깁니다. 작업한 PC에는 아무것도 남기지 않습니다. 30일이 지난 기록은 자동으로 정리됩니다.");

            Section("설정 파일 (settings.json)");
            Para("기본값이 프로그램 안에 들어 있어서 exe 하나만 있으면 됩니다. 찾을 프로그램 이름, 끌 프로그램, 지울 폴더와 레지스트리, 삭제 대기 시간(초)을 바꾸고 싶을 때만 아래 버튼으로 프로그램 옆에 settings.json을 만들어 고치세요. 파일을 지우면 기본값으로 돌아갑니다.");

            /* ---- settings.json — 프로그램 옆에 만들기 ---- */
            var mk = SmallButton(Settings.FileExists ? "설정 파일 있음 (사용 중)" : "설정 파일 만들기");
            // If settings.json already exists next to the exe, the button stays disabled and its
            // label says the file is in use, so the defaults cannot overwrite an edited file.
            mk.IsEnabled = !Settings.FileExists;
            mk.Click += (s, e) =>
            {
                // WriteDefault reports success as null and failure as a message string, which is
                // shown to the user as is.
                string err = Settings.WriteDefault();
                if (err != null)
                {
                    MessageBox.Show("설정 파일을 만들지 못했습니다.\n" + err +
                        "\n\n프로그램이 쓰기 금지된 곳(읽기 전용 USB 등)에 있는지 확인해 주세요.", AppInfo.Title,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here leaves the button enabled and its label unchanged, so the
                    // user can retry after moving the program.
                    return;
                }
                // After a successful write the button changes to the same state it would have had
                // if the file existed at open time, blocking a second write from this dialog.
                mk.Content = "설정 파일 있음 (사용 중)";
                mk.IsEnabled = false;
                MessageBox.Show("만들었습니다.\n" + Settings.FilePath +
                    "\n\n고친 내용은 프로그램을 다시 열면 적용됩니다.", AppInfo.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            };
            // The button is added right after the settings paragraph, so it sits under the text
            // that explains it.
            Body.Children.Add(mk);

            Section("주의");
            Warn("※ 지운 프로그램과 폴더는 되돌릴 수 없습니다. 열려 있는 문서는 먼저 저장하세요.");
            Warn("※ 실행 중인 한글은 저장하지 않고 강제로 닫힙니다.");
            Warn("※ [한컴오피스 전체]는 모든 사용자의 한컴 설정(서식, 사용자 사전 등)도 함께 지웁니다.");
            Warn("※ 프로그램 삭제가 실패해도 남은 폴더 정리는 계속 진행합니다.");

            Section("저작권");
            Para(AppInfo.CopyrightLine);
            Para(AppInfo.CopyrightNote);

            Body.Children.Add(HomepageRow());

            /* ---- 폰트 · 아이콘 라이선스 ---- */
            Body.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = (System.Windows.Media.Brush)FindResource("Line"),
                Margin = new System.Windows.Thickness(0, 16, 0, 4) });
            // Each license block adds a summary line, a toggle button and the collapsed full text,
            // in that order.
            LicenseBlock("글꼴: Pretendard (Copyright 2021 Kil Hyung-jin) — SIL Open Font License 1.1", "OFL.txt");
            LicenseBlock("아이콘: Lucide (ISC License), 일부는 Feather (MIT License)를 바탕으로 고쳐 씀", "Lucide-LICENSE.txt");
        }

        /* 요약 한 줄 + [전문 보기]로 펼치는 원문. */
        private void LicenseBlock(string line, string resource)
        {
            // Only the summary goes through KeepWords; the full license text below is shown as
            // read from the resource.
            Body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = AppInfo.KeepWords(line),
                FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("Faint"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 8, 0, 0)
            });
            // The full text is read when the dialog is built, not on first expand, and starts
            // collapsed so it takes no space.
            var full = new System.Windows.Controls.TextBlock
            {
                Text = ReadResource(resource),
                FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("Faint"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 8, 0, 0),
                Visibility = System.Windows.Visibility.Collapsed
            };
            var toggle = SmallButton("전문 보기 ▼");
            toggle.Click += (s, e) =>
            {
                // The state comes from the current visibility, so no separate flag is kept: on the
                // first click Collapsed is not Visible, so open is true and the text expands.
                bool open = full.Visibility != System.Windows.Visibility.Visible;
                full.Visibility = open ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                toggle.Content = open ? "전문 접기 ▲" : "전문 보기 ▼";
            };
            Body.Children.Add(toggle);
            // The full text is added after its toggle, so it unfolds below the button.
            Body.Children.Add(full);
        }

        /* ---- 홈페이지 안내에 >(chevron-right, Feather) 화살표로 들어가기 ---- */
        private System.Windows.Controls.Button HomepageRow()
        {
            // The grid has no column definitions, so the text and the icon share one cell; the
            // icon's right alignment pushes it to the far edge.
            var g = new System.Windows.Controls.Grid();
            g.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "홈페이지 torlenix.pages.dev",
                FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Ink"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            // The canvas matches the 24×24 space the geometry is drawn in, and the 20×20 Viewbox
            // scales it to about 0.83 times that size.
            var vb = new System.Windows.Controls.Viewbox { Width = 20, Height = 20, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var cv = new System.Windows.Controls.Canvas { Width = 24, Height = 24 };
            cv.Children.Add(new System.Windows.Shapes.Path
            {
                Data = (System.Windows.Media.Geometry)FindResource("GeoChevronRight"),
                Stroke = (System.Windows.Media.Brush)FindResource("Accent"),
                StrokeThickness = 2.4, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round
            });
            vb.Child = cv;
            g.Children.Add(vb);
            var b = new System.Windows.Controls.Button
            {
                Content = g, Style = (System.Windows.Style)FindResource("RowButton"),
                Margin = new System.Windows.Thickness(0, 4, 0, 0), ToolTip = "브라우저로 홈페이지를 엽니다"
            };
            // Opening the page is left entirely to AppInfo.OpenHomepage.
            b.Click += (s, e) => AppInfo.OpenHomepage();
            return b;
        }

        /* 라이선스 전문 읽기 — 실패해도 대화창은 열리게. */
        private static string ReadResource(string name)
        {
            try
            {
                // The manifest resource name must match the embedded name exactly, e.g. "OFL.txt".
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    // GetManifestResourceStream returns null when no resource has that name, so a
                    // placeholder line takes the place of the text.
                    if (s == null) return "(라이선스 전문을 찾지 못했습니다)";
                    using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch { return "(라이선스 전문을 읽지 못했습니다)"; }
        }

        /* 대화창 안의 버튼은 창 본체 버튼보다 작게 — 좁은 줄에서는 이 크기 */
        private System.Windows.Controls.Button SmallButton(string text)
        {
            // The locally set Template takes precedence over any template the SecondaryButton
            // style supplies, while the style's other setters still apply.
            return new System.Windows.Controls.Button
            {
                Content = text, Style = (System.Windows.Style)FindResource("SecondaryButton"),
                Height = 36, FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 8, 0, 0), Template = MakeSmallTemplate()
            };
        }

        /// <summary>
        /// A new template is built for each button. It has a border with 12-unit rounded corners, a
        /// background bound to the button's Background, 14 units of side padding and centered
        /// content. A trigger sets opacity to 0.45 while the button is disabled.
        /// </summary>
        private System.Windows.Controls.ControlTemplate MakeSmallTemplate()
        {
            var tpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(12));
            // With FrameworkElementFactory, a TemplateBindingExtension passed to SetValue makes
            // the border follow the button's Background rather than a fixed brush.
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty,
                new System.Windows.TemplateBindingExtension(System.Windows.Controls.Button.BackgroundProperty));
            border.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(14, 0, 14, 0));
            var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            content.SetValue(System.Windows.Controls.ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            content.SetValue(System.Windows.Controls.ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            border.AppendChild(content);
            tpl.VisualTree = border;
            // This trigger gives the disabled settings button its dimmed look.
            var disabled = new System.Windows.Trigger { Property = System.Windows.Controls.Button.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Button.OpacityProperty, 0.45));
            tpl.Triggers.Add(disabled);
            return tpl;
        }

        /* 섹션 제목에 세로 막대 */
        private void Section(string title)
        {
            // Only the very first child of Body gets a top margin of 0; every later heading gets
            // 18 to separate it from the section above.
            var row = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, Body.Children.Count == 0 ? 0 : 18, 0, 8)
            };
            // The accent bar is 3×13 and centered vertically next to the 15-pt title.
            row.Children.Add(new System.Windows.Controls.Border
            {
                Width = 3, Height = 13, CornerRadius = new System.Windows.CornerRadius(2),
                Background = (System.Windows.Media.Brush)FindResource("Accent"),
                Margin = new System.Windows.Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            row.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title, FontSize = 15, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("Ink")
            });
            Body.Children.Add(row);
        }

        /// <summary>
        /// Para and Warn differ only in the foreground brush, FieldLabel here against Sub for
        /// warnings.
        /// </summary>
        private void Para(string text)
        {
            Body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = AppInfo.KeepWords(text), FontSize = 13, LineHeight = 20,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("FieldLabel"),
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            });
        }

        private void Warn(string text)
        {
            Body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = AppInfo.KeepWords(text), FontSize = 13, LineHeight = 20,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("Sub"),
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            });
        }

        /// <summary>
        /// The label sits in a fixed 130-unit column and the value takes the rest of the width.
        /// Only the value is wrapped and passed through KeepWords; a long label is not wrapped.
        /// </summary>
        private void Row(string label, string value)
        {
            var g = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(130) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var l = new System.Windows.Controls.TextBlock
            {
                Text = label, FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Ink")
            };
            var v = new System.Windows.Controls.TextBlock
            {
                Text = AppInfo.KeepWords(value), FontSize = 13, LineHeight = 20,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("FieldLabel")
            };
            // The label needs no SetColumn because a Grid child defaults to column 0.
            System.Windows.Controls.Grid.SetColumn(v, 1);
            g.Children.Add(l);
            g.Children.Add(v);
            Body.Children.Add(g);
        }

        private void OnClose(object sender, System.Windows.RoutedEventArgs e)
        {
            // Closes the window without setting any dialog result.
            Close();
        }
    }

    /* 안내/예-아니요 대화창 */
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// The constructor is private, so callers go through Show or Ask.
        /// </summary>
        private MessageDialog(System.Windows.Window owner, string title, string body, string primary, string secondary)
        {
            InitializeComponent();
            // The owner is set only when it is visible; WPF refuses an owner window that has not
            // been shown, and without an owner the dialog is centered on the screen.
            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

            TitleText.Text = title;
            BodyText.Text = AppInfo.KeepWords(body);
            BtnPrimary.Content = primary;
            // A null secondary text switches to single-button mode: the second button is hidden
            // and its column and the gap column are set to zero width, so the primary button fills
            // the row.
            if (secondary == null)
            {
                BtnSecondary.Visibility = System.Windows.Visibility.Collapsed;
                ColSecondary.Width = new System.Windows.GridLength(0);
                ColGap.Width = new System.Windows.GridLength(0);
                // In single-button mode, Esc also triggers the primary button.
                BtnPrimary.IsCancel = true;
            }
            else
            {
                BtnSecondary.Content = secondary;
            }

            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>안내만 보여주는 대화창 (버튼 하나).</summary>
        public static void Show(System.Windows.Window owner, string title, string body)
        {
            // The result of ShowDialog is ignored; the only button is "닫기".
            new MessageDialog(owner, title, body, "닫기", null).ShowDialog();
        }

        /// <summary>예/아니요를 묻는 대화창. 예를 누르면 true.</summary>
        public static bool Ask(System.Windows.Window owner, string title, string body,
                               string primary, string secondary)
        {
            // ShowDialog returns a nullable bool, and closing the window any other way than the
            // two buttons yields false or null; comparing with true maps both to false.
            return new MessageDialog(owner, title, body, primary, secondary).ShowDialog() == true;
        }

        private void OnPrimary(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window closes it and becomes the return value of
            // ShowDialog.
            DialogResult = true;
        }

        private void OnSecondary(object sender, System.Windows.RoutedEventArgs e)
        {
            // The secondary button closes the dialog with false, the same answer Ask gives when
            // the window is simply closed.
            DialogResult = false;
        }
    }
}
