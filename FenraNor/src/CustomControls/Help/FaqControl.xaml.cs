/*
 * Shows one FAQ entry: the constructor takes a FaqItemModel, sets Title from its Question, and
 * passes the Answer to the write-only Paragraph setter, which renders it into FaqParagraph.
 * GenerateParagraph picks one rendering path. If the answer holds the configured support email
 * (or, failing that, the sales email), that text becomes clickable buttons that open the mail
 * agent. If it holds the spec-table marker, a fixed intro line, a generated requirements table and
 * the text after the marker are shown instead. Otherwise the answer is added as plain text. Title
 * and CornerRadius raise PropertyChanged, and FaqItemModel can also build entries from the tables
 * of a FlowDocument.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FenraNor.Utilities;

namespace FenraNor.CustomControls.Help
{
    /// <summary>
    /// One row of the requirements table; CreateSpecTable shows Type, Minimum and Recommended in
    /// that column order.
    /// </summary>
    public class SystemRequirementModel
    {
        public string Type { get; set; }
        public string Minimum { get; set; }
        public string Recommended { get; set; }

        public SystemRequirementModel(string type, string min, string rec)
        {
            Type = type;
            Minimum = min;
            Recommended = rec;
        }
    }

    public class FaqItemModel
    {
        public string ItemId { get; set; }
        public string Category { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
        public string Keywords { get; set; }

        /// <summary>
        /// Every top-level Table in the document is read, but only its first row group, and each
        /// row must have at least five cells in the order ItemId, Category, Question, Answer,
        /// Keywords. Any header row in that group also becomes an item, and each field is the plain
        /// text of its cell.
        /// </summary>
        public static List<FaqItemModel>
            ExtractModelsFromFlowDocument(FlowDocument document) // Extract all FaqItemModel from FlowDocument
        {
            var faqItems = new List<FaqItemModel>();

            // Iterate through all tables in the FlowDocument
            foreach (var table in document.Blocks.OfType<Table>())
            {
                // Iterate through the rows in the table
                foreach (var row in table.RowGroups[0].Rows)
                {
                    // Create a new FaqItemModel from the row cells
                    var faqItem = new FaqItemModel
                    {
                        ItemId = new TextRange(row.Cells[0].ContentStart, row.Cells[0].ContentEnd).Text,
                        Category = new TextRange(row.Cells[1].ContentStart, row.Cells[1].ContentEnd).Text,
                        Question = new TextRange(row.Cells[2].ContentStart, row.Cells[2].ContentEnd).Text,
                        Answer = new TextRange(row.Cells[3].ContentStart, row.Cells[3].ContentEnd).Text,
                        Keywords = new TextRange(row.Cells[4].ContentStart, row.Cells[4].ContentEnd).Text
                    };

                    // Add the FaqItemModel to the list
                    faqItems.Add(faqItem);
                }
            }

            return faqItems;
        }
    }

    public partial class FaqControl : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Read from the application resources "support_email" and "sales_email"; either may be
        /// null when the resource is absent, which GenerateParagraph checks before using it.
        /// </summary>
        private readonly string _supportEmail;
        private readonly string _salesEmail;

        private readonly FaqItemModel _model;

        private string _title;

        private CornerRadius _cornerRadius;

        /// <summary>
        /// Marker text that GenerateParagraph replaces with the requirements table; it is 19
        /// characters long, which GenerateSpecFaq uses to skip past it.
        /// </summary>
        private static readonly string _specTable = "GENERATE_SPEC_TABLE";

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public FaqControl(FaqItemModel model)
        {
            InitializeComponent();

            this.DataContext = ControlElement;

            // The emails must be loaded before Paragraph is assigned below, because
            // GenerateParagraph reads them.
            _supportEmail = (string)Application.Current.TryFindResource("support_email");
            _salesEmail = (string)Application.Current.TryFindResource("sales_email");
            _model = model;

            Title = _model.Question;
            // Each assignment to Paragraph appends inlines to FaqParagraph rather than replacing
            // its content.
            Paragraph = _model.Answer;
        }

        public string Title 
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public CornerRadius CornerRadius
        {
            get => _cornerRadius;
            set
            {
                _cornerRadius = value;
                OnPropertyChanged(nameof(CornerRadius));
            }
        }

        /// <summary>
        /// Has no getter; setting it renders the text at once through GenerateParagraph.
        /// </summary>
        public string Paragraph
        {
            set => GenerateParagraph(value);
        }

        private void GenerateParagraph(string paragraph)
        {
            // The checks run in order (support email, sales email, spec marker) and the first
            // match wins. An answer holding both emails gets buttons only for the support one, and
            // the marker is handled only when neither email is present. The paragraph must not be
            // null, because Contains is called on it.
            if (_supportEmail != null && _supportEmail.Length > 0 && paragraph.Contains(_supportEmail))
            {
                GenerateParagraphBasedOnCriteria(paragraph, _supportEmail, Utils.OpenMailAgentWithSupportInfo);
            }
            else if (_salesEmail != null && _salesEmail.Length > 0 && paragraph.Contains(_salesEmail))
            {
                GenerateParagraphBasedOnCriteria(paragraph, _salesEmail, Utils.OpenMailAgentWithSalesInfo);
            }
            else if (paragraph.Contains(_specTable))
            {
                GenerateSpecFaq(paragraph);
            }
            else
            {
                FaqParagraph.Inlines.Add(paragraph);
            }
        }

        private void GenerateSpecFaq(string paragraph)
        {
            // Example: for "Intro GENERATE_SPEC_TABLE More text" the marker index is 6 and
            // Substring(25) gives " More text". The text before the marker is not shown; the fixed
            // intro line takes its place.
            var tableTagIndex = paragraph.IndexOf(_specTable);
            var remainingText = paragraph.Substring(tableTagIndex + _specTable.Length);
            var table = CreateSpecTable(GetSpecs());

            FaqParagraph.Inlines.Add("The table below provides the minimum and recommended specifications:");

            // Table and trailing paragraph are appended after FaqDocument's existing blocks,
            // giving the order intro line, table, remaining text.
            FaqDocument.Blocks.Add(table);
            var secondParagraph = new Paragraph { FontSize = 18 };
            secondParagraph.Inlines.Add(remainingText);
            FaqDocument.Blocks.Add(secondParagraph);
        }

        /// <summary>
        /// Fixed five-row list, built in code and not read from any configuration.
        /// </summary>
        private static List<SystemRequirementModel> GetSpecs()
        {
            return new SystemRequirementModel[]
            {
                new ("OS", "Windows 10 64-bit Build 1809", "Windows 10 64-bit Build 1904 or later"),
                new ("CPU", "10th Gen Intel Core i3 @ 2.1GHz", "10th Gen Intel Core i5 @ 2.4GHz"),
                new ("Video", "Intel Integrated", "Intel Integrated or Nvidia with Hardware Decode"),
                new ("RAM", "8GB", "8GB"),
                new ("Disk Space", "200MB", "200MB")
            }.ToList();
        }

        private Table CreateSpecTable(IEnumerable<SystemRequirementModel> data)
        {
            var table = new Table();

            // Define the column widths
            int[] columnWidths = { 120, 270, 310 };

            // Add columns with specified widths to the table
            for (int i = 0; i < 3; i++)
            {
                GridLength width = new GridLength(columnWidths[i]);
                table.Columns.Add(new TableColumn { Width = width });
            }

            // Create the header row with a background color
            var headerRow = new TableRow();

            string[] headers = { "Type", "Minimum Requirements", "Recommended Requirements" };
            foreach (var header in headers)
            {
                var cell = new TableCell(new Paragraph(new Run(header)))
                {
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    Background = (Brush)TryFindResource("Black25Brush")
                };
                headerRow.Cells.Add(cell);
            }

            // Add the header row to a new table row group
            var headerRowGroup = new TableRowGroup();
            headerRowGroup.Rows.Add(headerRow);

            // Add the header row group to the table
            table.RowGroups.Add(headerRowGroup);

            // Create the data rows and add them to a new table row group
            var dataRowGroup = new TableRowGroup();
            foreach (var item in data)
            {
                var row = new TableRow();

                string[] values = { item.Type, item.Minimum, item.Recommended };
                foreach (var value in values)
                {
                    var cell = new TableCell(new Paragraph(new Run(value)))
                    {
                        FontSize = 16
                    };
                    row.Cells.Add(cell);
                }

                // Add the data row to the data row group
                dataRowGroup.Rows.Add(row);
            }

            // Add the data row group to the table
            table.RowGroups.Add(dataRowGroup);

            return table;
        }


        /// <summary>
        /// Matches Utils.OpenMailAgentWithSupportInfo and OpenMailAgentWithSalesInfo, which both
        /// return Task.
        /// </summary>
        private delegate System.Threading.Tasks.Task ButtonPressDelegate();

        private void GenerateParagraphBasedOnCriteria(string text, string buttonContent,
            ButtonPressDelegate buttonPressDelegate)
        {
            // Split the text based on the criteria (buttonContent)
            string[] splittedText = Regex.Split(text, "(" + buttonContent + ")");

            // Iterate over the splitted text
            foreach (string segment in splittedText)
            {
                // Only segments exactly equal to buttonContent become buttons. When the text
                // starts or ends with a match, Split yields empty segments, which are added as
                // empty text.
                if (segment == buttonContent)
                {
                    // Create a button with the criteria text as content
                    Button button = new Button
                    {
                        Content = buttonContent,
                        Style = (Style)TryFindResource("HyperlinkButton"),
                        FontSize = 18
                    };
                    // The returned Task is not awaited; the click only starts the mail action.
                    button.Click += (_, _) => buttonPressDelegate.Invoke();

                    // Wrap the button in an InlineUIContainer
                    InlineUIContainer container = new InlineUIContainer(button)
                    {
                        BaselineAlignment = BaselineAlignment.Bottom
                    };

                    // Add the container as an inline within the paragraph
                    FaqParagraph.Inlines.Add(container);
                }
                else
                {
                    // Add the remaining text
                    FaqParagraph.Inlines.Add(segment);
                }
            }
        }
    }
}
