/*
 * Builds a WinUI page that collects an email, category, subject and message, and sends them
 * through the support API client along with an optional report file. The report is either
 * generated by the coordinator or picked from disk. The constructor builds the whole control tree
 * once and keeps in fields the controls that later handlers read or change. The attachment
 * handlers share _attachedReportPath, which submission passes along unchanged. On success the form
 * section is hidden and the header text is swapped. Most visible changes call ScheduleHeightRefit,
 * and closing is left to whoever handles RequestClose.
 */
using CustomQuickChats.Core;
using CustomQuickChats.Support;
using CustomQuickChats.Utilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DialogResult = System.Windows.Forms.DialogResult;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WinUIApp = Microsoft.UI.Xaml.Application;

namespace CustomQuickChats.WinUI.Views;

public sealed class SupportContactPage : Page
{
    private const string DefaultHeaderTitle = "Contact Support";
    private const string DefaultHeaderSubtitle =
        "Something not quite right? Submit a support ticket and we'll try to help.";
    private const string SuccessHeaderTitle = "Ticket submitted";
    private const string SuccessHeaderSubtitle =
        "Your ticket has been submitted. We will reply to the email you provided.";

    private readonly AppCoordinator _coordinator;
    /// <summary>
    /// Taken from the coordinator once at construction, so the page keeps using that instance.
    /// </summary>
    private readonly SupportApiClient _supportApiClient;

    /// <summary>
    /// These null! fields are assigned by BuildUi and its helpers, which the constructor runs
    /// before any handler can fire.
    /// </summary>
    private TextBlock _headerTitle = null!;
    private TextBlock _headerSubtitle = null!;
    private StackPanel _formSection = null!;
    private TextBox _emailBox = null!;
    private ComboBox _categoryCombo = null!;
    private TextBox _subjectBox = null!;
    private TextBox _messageBox = null!;
    private TextBlock _statusLabel = null!;
    private TextBlock _attachmentLabel = null!;
    private Button _submitButton = null!;
    private Button _clearAttachmentButton = null!;

    /// <summary>
    /// Null or blank means no attachment; set by SetAttachedReport, reset by ClearAttachment, and
    /// left as is after a successful submit.
    /// </summary>
    private string? _attachedReportPath;
    /// <summary>
    /// Set for the length of one API call so repeated clicks are dropped instead of sending
    /// duplicate tickets.
    /// </summary>
    private bool _isSubmitting;

    /// <summary>
    /// Raised by the footer close button; the page never closes itself, so a host must subscribe
    /// for Close to do anything.
    /// </summary>
    public event EventHandler? RequestClose;

    public SupportContactPage(AppCoordinator coordinator)
    {
        _coordinator = coordinator;
        _supportApiClient = coordinator.SupportApiClient;
        BuildUi();
    }

    private void BuildUi()
    {
        _headerTitle = WinUiPageHelper.Title(DefaultHeaderTitle);
        _headerSubtitle = WinUiPageHelper.Body(DefaultHeaderSubtitle);
        var header = WinUiPageHelper.BuildPageHeader(_headerTitle, _headerSubtitle);

        _formSection = new StackPanel { Spacing = 12 };
        _formSection.Children.Add(WinUiPageHelper.ThemedCard(BuildTicketForm()));

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(_formSection);

        var closeButton = WinUiPageHelper.CloseButton(() =>
            RequestClose?.Invoke(this, EventArgs.Empty));
        var footer = WinUiPageHelper.BuildFooter(closeButton);

        Content = WinUiPageHelper.BuildPageShell(header, body, footer);
        // Requests a height refit once the page has loaded, in addition to the refits triggered by
        // later state changes.
        Loaded += (_, _) => ScheduleHeightRefit();
        // The first three labels match buttons created in this class, so renaming one of them
        // means updating this list.
        WinUiPageLayoutGuard.VerifyFooterButtons(
            this,
            new[] { "Submit ticket", "Generate Report", "Attach Report", "Close" });
    }

    private StackPanel BuildTicketForm()
    {
        _emailBox = WinUiPageHelper.CreateFormInput();
        _categoryCombo = CreateCategoryCombo();
        _subjectBox = WinUiPageHelper.CreateFormInput();
        // Length limits are enforced by the TextBox itself: 120 characters for the subject and
        // 5000 for the message.
        _subjectBox.MaxLength = 120;
        _messageBox = WinUiPageHelper.CreateFormInput(multiline: true);
        _messageBox.MaxLength = 5000;

        var inlineReportSection = BuildInlineReportSection();

        _statusLabel = WinUiPageHelper.SecondaryText(string.Empty);
        _statusLabel.TextWrapping = TextWrapping.Wrap;
        // Starts collapsed; SetStatus shows it only when given non-empty text.
        _statusLabel.Visibility = Visibility.Collapsed;

        _submitButton = WinUiPageHelper.PrimaryButton("Submit ticket");
        _submitButton.HorizontalAlignment = HorizontalAlignment.Left;
        _submitButton.Margin = new Thickness(0, 4, 0, 0);
        // The flag in SubmitTicketAsync, not this handler, prevents overlapping submissions.
        _submitButton.Click += async (_, _) => await SubmitTicketAsync();

        var form = new StackPanel { Spacing = 12 };
        form.Children.Add(BuildField("Your email", _emailBox));
        form.Children.Add(BuildField("Category", _categoryCombo));
        form.Children.Add(BuildField("Subject", _subjectBox));
        form.Children.Add(BuildField("Message", _messageBox));
        form.Children.Add(inlineReportSection);
        form.Children.Add(_submitButton);
        form.Children.Add(_statusLabel);
        return form;
    }

    private UIElement BuildInlineReportSection()
    {
        var divider = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 4, 0, 4),
            Background = (Brush)WinUIApp.Current.Resources["CqcBorderBrush"],
        };

        var description = WinUiPageHelper.Body(
            "If you are experiencing a technical issue, attaching a system report may help us fix the problem.");
        description.FontSize = 12;
        description.TextWrapping = TextWrapping.Wrap;

        var generateButton = new Button { Content = "Generate Report", MinWidth = 120 };
        generateButton.Click += (_, _) => GenerateAndAttachReport();

        var attachButton = new Button { Content = "Attach Report", MinWidth = 110 };
        attachButton.Click += (_, _) => AttachReportFromFile();

        _clearAttachmentButton = new Button { Content = "Clear", MinWidth = 70 };
        _clearAttachmentButton.Click += (_, _) => ClearAttachment();
        // Disabled until SetAttachedReport runs, and disabled again by ClearAttachment.
        _clearAttachmentButton.IsEnabled = false;

        var reportButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        reportButtons.Children.Add(generateButton);
        reportButtons.Children.Add(attachButton);
        reportButtons.Children.Add(_clearAttachmentButton);

        _attachmentLabel = WinUiPageHelper.SecondaryText("No report attached");
        _attachmentLabel.FontSize = 12;
        _attachmentLabel.TextWrapping = TextWrapping.Wrap;

        var section = new StackPanel { Spacing = 8 };
        section.Children.Add(divider);
        section.Children.Add(description);
        section.Children.Add(reportButtons);
        section.Children.Add(_attachmentLabel);
        return section;
    }

    private static StackPanel BuildField(string label, UIElement input)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(WinUiPageHelper.FieldLabel(label));
        panel.Children.Add(input);
        return panel;
    }

    private static ComboBox CreateCategoryCombo()
    {
        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = (Style)WinUIApp.Current.Resources["CqcBindingComboBoxStyle"],
        };

        // The disabled placeholder is selected by default and has an empty Tag, so submit
        // validation fails until a real category is picked.
        var placeholder = new ComboBoxItem
        {
            Content = "Select a category",
            Tag = string.Empty,
            IsEnabled = false,
        };
        combo.Items.Add(placeholder);

        // Tag holds the category value sent to the API, while Content holds only the display text.
        foreach (var (value, displayName) in SupportTicketCategories.All)
        {
            combo.Items.Add(new ComboBoxItem { Content = displayName, Tag = value });
        }

        combo.SelectedIndex = 0;
        return combo;
    }

    private void GenerateAndAttachReport()
    {
        // Null means the report could not be written; the error is shown and any earlier
        // attachment is kept.
        var reportPath = _coordinator.TryWriteSupportReport();
        if (reportPath is null)
        {
            SetStatus(
                "Support report could not be generated. Check Custom Quick Chats.log for details.",
                isError: true);
            return;
        }

        SetAttachedReport(reportPath);
        // Clears any earlier error now that a report is attached.
        SetStatus(string.Empty, isError: false);
    }

    private void AttachReportFromFile()
    {
        // The folder is SupportReports beside the settings file, or under the default app data
        // directory when the settings path has no directory part. It is created so the dialog can
        // open there.
        var reportsDirectory = Path.Combine(
            Path.GetDirectoryName(_coordinator.SettingsService.SettingsPath)
            ?? AppPaths.CreateDefault().AppDataDirectory,
            "SupportReports");
        Directory.CreateDirectory(reportsDirectory);

        // A Windows Forms dialog is used from this WinUI page; the using declaration disposes it
        // when the method returns.
        using var dialog = new OpenFileDialog
        {
            Title = "Attach support report",
            Filter = "Support reports (*.txt)|*.txt|All files (*.*)|*.*",
            InitialDirectory = reportsDirectory,
            CheckFileExists = true,
            Multiselect = false,
        };

        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        var fileInfo = new FileInfo(dialog.FileName);
        // Accepts only files between 1 and 1,500,000 bytes. For example, a 2,000,000-byte file
        // shows the error and leaves the previous attachment in place.
        if (fileInfo.Length <= 0 || fileInfo.Length > 1500000)
        {
            SetStatus("That report file is empty or too large to attach. Generate a fresh report instead.", isError: true);
            return;
        }

        SetAttachedReport(dialog.FileName);
        SetStatus(string.Empty, isError: false);
    }

    private void ClearAttachment()
    {
        _attachedReportPath = null;
        UpdateAttachmentLabel();
        _clearAttachmentButton.IsEnabled = false;
        ScheduleHeightRefit();
    }

    private void SetAttachedReport(string reportPath)
    {
        _attachedReportPath = reportPath;
        UpdateAttachmentLabel();
        _clearAttachmentButton.IsEnabled = true;
        ScheduleHeightRefit();
    }

    private void UpdateAttachmentLabel()
    {
        // Shows only the file name, so a path ending in SupportReports\report.txt displays
        // "Attached: report.txt".
        _attachmentLabel.Text = string.IsNullOrWhiteSpace(_attachedReportPath)
            ? "No report attached"
            : $"Attached: {Path.GetFileName(_attachedReportPath)}";
    }

    private async Task SubmitTicketAsync()
    {
        if (_isSubmitting)
        {
            return;
        }

        var email = _emailBox.Text.Trim();
        // The category comes from the selected item's Tag, so the placeholder or a missing
        // selection yields an empty string.
        var category = (_categoryCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
        var subject = _subjectBox.Text.Trim();
        var content = _messageBox.Text.Trim();

        // The checks run on trimmed text, so whitespace-only input counts as empty; the email
        // format is not checked here.
        if (string.IsNullOrWhiteSpace(email)
            || string.IsNullOrWhiteSpace(category)
            || string.IsNullOrWhiteSpace(subject)
            || string.IsNullOrWhiteSpace(content))
        {
            SetStatus("Please fill in all required fields.", isError: true);
            return;
        }

        // The flag and the disabled button are set before the await, and the finally block
        // restores both on success, failure or exception.
        _isSubmitting = true;
        _submitButton.IsEnabled = false;
        SetStatus("Sending…", isError: false);

        try
        {
            var result = await _supportApiClient.SubmitTicketAsync(
                email,
                category,
                subject,
                content,
                _attachedReportPath,
                CancellationToken.None).ConfigureAwait(true);

            if (!result.Ok)
            {
                // A message supplied in the result takes precedence; otherwise the error value is
                // mapped to user text. The form stays visible so the user can retry.
                var message = !string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? result.ErrorMessage
                    : SupportApiClient.GetUserErrorMessage(result.Error);
                SetStatus(message, isError: true);
                return;
            }

            ShowSuccessState();
        }
        finally
        {
            _isSubmitting = false;
            // Also runs after success, but by then the button sits inside the collapsed form
            // section.
            _submitButton.IsEnabled = true;
        }
    }

    private void ShowSuccessState()
    {
        _formSection.Visibility = Visibility.Collapsed;

        _headerTitle.Text = SuccessHeaderTitle;
        _headerSubtitle.Text = SuccessHeaderSubtitle;
        SetStatus(string.Empty, isError: false);
        ScheduleHeightRefit();
    }

    private void SetStatus(string text, bool isError)
    {
        // The previous visibility is captured before it changes, so hiding a shown label still
        // triggers a refit.
        var wasVisible = _statusLabel.Visibility == Visibility.Visible;
        _statusLabel.Text = text;
        var isVisible = !string.IsNullOrEmpty(text);
        _statusLabel.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        _statusLabel.Foreground = (Brush)WinUIApp.Current.Resources[
            isError ? "CqcWarningBrush" : "CqcTextSecondaryBrush"];

        // Refits whenever visibility changes or text is shown, since new text can change the
        // wrapped height; hidden-to-hidden calls skip the refit.
        if (wasVisible != isVisible || isVisible)
        {
            ScheduleHeightRefit();
        }
    }

    private void ScheduleHeightRefit()
    {
        // One request runs immediately; the two queued requests run after work already queued on
        // the UI thread, at normal priority and then at low priority.
        WinUiWindowSizer.RequestHeightRefit(this);
        DispatcherQueue.TryEnqueue(() => WinUiWindowSizer.RequestHeightRefit(this));
        DispatcherQueue.TryEnqueue(
            Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            () => WinUiWindowSizer.RequestHeightRefit(this));
    }
}
