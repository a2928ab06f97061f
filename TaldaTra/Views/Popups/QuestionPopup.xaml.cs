using System.Windows;
using Microsoft.Extensions.Logging;

namespace TaldaTra.Views.Popups
{
    public partial class QuestionPopup : Window
    {
        public QuestionPopup(ILogger<QuestionPopup> logger, string question)
        {
            InitializeComponent();
            QuestionText.Text = question;
            logger.LogInformation("Question: " + question);
        }

        private void Yes_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
