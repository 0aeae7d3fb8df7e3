/*
 * Collapsible panel whose header shows a test's title, status text and an expand button. Its
 * content panel is filled from a template chosen by the current TestResult. Settings for each
 * result (status text, header and content styles, template) live in an array indexed by the
 * result's integer value and are created on first use. Changing TestResult swaps the content
 * template when it differs and collapses the content. View state carries the result and the test
 * data across postbacks, and Render applies the current result's text, button image and styles
 * just before output.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Evdevo.BrisaRa
{
    [ParseChildren(true)]
    public class StatusTestPanel : Panel, INamingContainer
    {
        Panel                           headerPanel;
        Panel                           contentPanel;
        Label                           headerTitleLabel;
        Label                           headerStatusLabel;
        ImageButton                     headerButton;
        /// <summary>
        /// There are five slots, one per result, indexed by the enum's integer value; a value
        /// outside 0 to 4 would throw IndexOutOfRangeException in GetSettings.
        /// </summary>
        StatusTestPanelResultSettings[] settings;
        TestResult                      testResult;
        object                          testData;
        /// <summary>
        /// The template last instantiated into the content panel, compared by reference to skip
        /// rebuilding.
        /// </summary>
        ITemplate                       currentTemplate;

        public StatusTestPanel()
        {
            settings = new StatusTestPanelResultSettings[5];
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // This local shadows the settings array field and holds the current result's settings
            // only.
            var settings = GetSettings(TestResult);

            headerStatusLabel.Text = settings.StatusText;

            // While incomplete, the button shows the loading image and cannot be clicked.
            if(TestResult == TestResult.Incomplete)
            {
                headerButton.ImageUrl = LoadingImageUrl;
                headerButton.Enabled = false;
            }
            else
            {
                headerButton.ImageUrl = contentPanel.Visible ? CollapseImageUrl : ExpandImageUrl;
                // The button stays visible only if it already was, the content panel has controls
                // and an image URL is set.
                headerButton.Visible = headerButton.Visible && contentPanel.Controls.Count != 0 && !string.IsNullOrEmpty(headerButton.ImageUrl);
            }

            // Render runs after view state is saved, so the changes made here, including any
            // CssClass concatenation, are not kept and do not build up across postbacks.
            MergeStyles(headerPanel.ControlStyle, settings.HeaderStyle);
            MergeStyles(contentPanel.ControlStyle, settings.ContentStyle);

            base.Render(writer);
        }

        protected override void LoadViewState(object savedState)
        {
            var restoredState = (Triplet)savedState;
            base.LoadViewState(restoredState.First);
            // Going through the setter, not the field, rebuilds the content for the restored
            // result.
            TestResult = (TestResult)restoredState.Second;
            testData = restoredState.Third;
        }

        protected override object SaveViewState()
        {
            // The field is saved directly, so saving has no side effects.
            return new Triplet(base.SaveViewState(), testResult, testData);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // The header keeps no view state, so its title, status and button are set again on
            // each request. The content panel keeps view state, so its Visible (expanded) state
            // survives postbacks.
            Controls.Add(headerPanel = new Panel { EnableViewState = false });
            Controls.Add(contentPanel = new Panel { Visible = false });

            headerPanel.Controls.Add(headerTitleLabel = new Label());
            headerPanel.Controls.Add(headerStatusLabel = new Label());
            headerPanel.Controls.Add(headerButton = new ImageButton());

            // Each click toggles the content; the new state is kept through the content panel's
            // view state.
            headerButton.Click += (a, e) => contentPanel.Visible = !contentPanel.Visible;

            // Builds the content for whatever result is set when the children are created.
            RebuildContentPanelIfNeeded();
        }

        void MergeStyles(Style dest, Style source)
        {
            // When both styles have a CSS class, they are joined with a space, e.g. "header" and
            // "passed" give "header passed". MergeWith on its own copies only properties the
            // destination has not set, so it would keep just "header".
            if(source != null && !string.IsNullOrEmpty(source.CssClass) && !string.IsNullOrEmpty(dest.CssClass))
            {
                dest.CssClass = dest.CssClass + " " + source.CssClass;
            }

            dest.MergeWith(source);
        }

        void RebuildContentPanelIfNeeded()
        {
            var settings = GetSettings(TestResult);
            // A template for the specific result wins. Otherwise AnyResultTemplate applies only to
            // finished, non-error results, so Incomplete or Error with no template of their own
            // show no content.
            var template = settings.Template ?? (TestResult != TestResult.Incomplete && TestResult != TestResult.Error ? AnyResultTemplate : null);

            // Rebuilding only when the template changes keeps the existing controls, and their
            // state, while the same template still applies.
            if(template != currentTemplate)
            {
                contentPanel.Controls.Clear();

                if(template != null)
                {
                    template.InstantiateIn(contentPanel);
                }

                currentTemplate = template;
            }
        }

        StatusTestPanelResultSettings GetSettings(TestResult testResult)
        {
            // Slots are filled on first access, so every result has settings even when markup
            // configures none.
            if(settings[(int)testResult] == null)
            {
                settings[(int)testResult] = new StatusTestPanelResultSettings();
            }

            return settings[(int)testResult];
        }

        public string TitleLabelText
        {
            get
            {
                EnsureChildControls();
                return headerTitleLabel.Text;
            }
            set
            {
                EnsureChildControls();
                headerTitleLabel.Text = value;
            }
        }

        public TestResult TestResult
        {
            get { return testResult; }
            set
            {
                // Setting the same value again does nothing, so the content is not collapsed.
                if(value != testResult)
                {
                    testResult = value;

                    // If the children do not exist yet, creating them also builds the content for
                    // the new result, so no separate rebuild is needed.
                    if(ChildControlsCreated)
                    {
                        RebuildContentPanelIfNeeded();
                    }
                    else
                    {
                        EnsureChildControls();
                    }

                    // Any change of result collapses the content, even if it was open.
                    contentPanel.Visible = false;
                }
            }
        }

        public object TestData
        {
            get { return testData; }
            set { testData = value; }
        }

        /// <summary>
        /// Reading these creates the slot, which lets markup set status text and styles for each
        /// result through them.
        /// </summary>
        public StatusTestPanelResultSettings IncompleteSettings { get { return GetSettings(TestResult.Incomplete); } }
        public StatusTestPanelResultSettings ErrorSettings { get { return GetSettings(TestResult.Error); } }
        public StatusTestPanelResultSettings PassedSettings { get { return GetSettings(TestResult.Passed); } }
        public StatusTestPanelResultSettings WarningSettings { get { return GetSettings(TestResult.Warning); } }
        public StatusTestPanelResultSettings FailedSettings { get { return GetSettings(TestResult.Failed); } }

        /// <summary>
        /// TemplateInstance.Single lets the page refer to controls inside the template directly.
        /// </summary>
        [TemplateContainer(typeof(StatusTestPanel)), TemplateInstance(TemplateInstance.Single), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate AnyResultTemplate { get; set; }
        /// <summary>
        /// These store into the per-result settings, so IncompleteTemplate and
        /// IncompleteSettings.Template are the same value.
        /// </summary>
        [TemplateContainer(typeof(StatusTestPanel)), TemplateInstance(TemplateInstance.Single), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate IncompleteTemplate { get { return GetSettings(TestResult.Incomplete).Template; } set { GetSettings(TestResult.Incomplete).Template = value; } }
        [TemplateContainer(typeof(StatusTestPanel)), TemplateInstance(TemplateInstance.Single), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate ErrorTemplate { get { return GetSettings(TestResult.Error).Template; } set { GetSettings(TestResult.Error).Template = value; } }
        [TemplateContainer(typeof(StatusTestPanel)), TemplateInstance(TemplateInstance.Single), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate PassedTemplate { get { return GetSettings(TestResult.Passed).Template; } set { GetSettings(TestResult.Passed).Template = value; } }
        [TemplateContainer(typeof(StatusTestPanel)), TemplateInstance(TemplateInstance.Single), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate WarningTemplate { get { return GetSettings(TestResult.Warning).Template; } set { GetSettings(TestResult.Warning).Template = value; } }
        [TemplateContainer(typeof(StatusTestPanel)), TemplateInstance(TemplateInstance.Single), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate FailedTemplate { get { return GetSettings(TestResult.Failed).Template; } set { GetSettings(TestResult.Failed).Template = value; } }

        public string LoadingImageUrl { get; set; }
        public string ExpandImageUrl { get; set; }
        public string CollapseImageUrl { get; set; }

        /// <summary>
        /// Returns the header panel's own style; Render merges the current result's header style
        /// into it.
        /// </summary>
        public Style HeaderStyle
        {
            get
            {
                EnsureChildControls();
                return headerPanel.ControlStyle;
            }
        }

        public Style ContentStyle
        {
            get
            {
                EnsureChildControls();
                return contentPanel.ControlStyle;
            }
        }
    }

    /// <summary>
    /// Presentation for one result; its styles are created up front and can be changed but not
    /// replaced.
    /// </summary>
    public class StatusTestPanelResultSettings
    {
        public StatusTestPanelResultSettings()
        {
            HeaderStyle = new Style();
            ContentStyle = new Style();
        }

        public Style HeaderStyle { get; private set; }
        public Style ContentStyle { get; private set; }
        public string StatusText { get; set; }
        public ITemplate Template { get; set; }
    }
}
