/*
 * Shows a help window that pages through a fixed list of topics. Each topic has a title, an
 * introduction, numbered steps, an optional note and an optional button that asks the owner to
 * open a section of the app. CreateTopics builds the list once per window, and the constructor
 * checks it for banned punctuation. After that, everything is driven by the list's selection: list
 * clicks, Previous and Next all change TopicList.SelectedIndex, and the selection handler draws
 * that topic with ShowTopic. Choosing the section button raises SectionRequested with the topic's
 * destination and then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace RentaVo.App.Views;

public partial class TutorialWindow : Window
{
    /// <summary>
    /// Built for each window instance, so each window numbers its own step objects. The array is
    /// never replaced or resized afterward, which lets every index check compare against a fixed
    /// Count.
    /// </summary>
    private readonly IReadOnlyList<TutorialTopic> _topics = CreateTopics();

    public TutorialWindow()
    {
        InitializeComponent();
        // Validation runs before any topic is shown. Copy holding a banned character throws
        // InvalidOperationException from the constructor, so the window is never shown with that
        // text.
        ValidateVisibleCopy(_topics);
        // ShowTopic is reached only through TopicList_SelectionChanged, so the first page is
        // filled by selecting index 0 rather than by calling ShowTopic directly.
        TopicList.SelectedIndex = 0;
    }

    /// <summary>
    /// Asks the owning window to show the section that the current topic describes.
    /// </summary>
    public event Action<TutorialDestination>? SectionRequested;

    private void TopicList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected. The range check keeps ShowTopic from
        // indexing outside _topics in that case.
        if (TopicList.SelectedIndex >= 0 && TopicList.SelectedIndex < _topics.Count)
        {
            ShowTopic(TopicList.SelectedIndex);
        }
    }

    private void ShowTopic(int index)
    {
        var topic = _topics[index];

        TopicTitle.Text = topic.Title;
        TopicIntroduction.Text = topic.Introduction;
        StepList.ItemsSource = topic.Steps;
        TopicNoteHeading.Text = topic.NoteHeading;
        TopicNoteBody.Text = topic.NoteBody;
        // The note panel hides when the body is null, empty or only whitespace, even if a heading
        // is set.
        TopicNotePanel.IsVisible = !string.IsNullOrWhiteSpace(topic.NoteBody);

        // Previous and Next stop at the ends instead of moving off the list.
        PreviousButton.IsEnabled = index > 0;
        // With four topics, Next is enabled at indexes 0 to 2 and disabled at index 3.
        NextButton.IsEnabled = index < _topics.Count - 1;

        // Keep the count one-based for people reading the window.
        TopicPositionText.Text = $"{index + 1} of {_topics.Count}";

        OpenSectionButton.Content = topic.ActionText;
        // Topics whose destination is None hide the button, so the empty action text of the first
        // topic is never shown as an empty button.
        OpenSectionButton.IsVisible = topic.Destination != TutorialDestination.None;

        // A new help topic should start at the top of its own page.
        TopicScrollViewer.Offset = new Avalonia.Vector();
    }

    private void Previous_Click(object? sender, RoutedEventArgs e)
    {
        // Changing SelectedIndex raises the list's selection change, which redraws the page. The
        // guard keeps the index from stepping below the first topic to -1.
        if (TopicList.SelectedIndex > 0)
        {
            TopicList.SelectedIndex--;
        }
    }

    private void Next_Click(object? sender, RoutedEventArgs e)
    {
        // Matches the disabled state of NextButton, so a click at the last topic leaves the
        // selection unchanged.
        if (TopicList.SelectedIndex < _topics.Count - 1)
        {
            TopicList.SelectedIndex++;
        }
    }

    private void OpenSection_Click(object? sender, RoutedEventArgs e)
    {
        var topic = _topics[TopicList.SelectedIndex];
        // The button is hidden for None, and this check also keeps None from ever reaching
        // listeners.
        if (topic.Destination == TutorialDestination.None)
        {
            return;
        }

        // Raised before Close so the owner can switch sections while this window still exists.
        // With no subscribers the window still closes.
        SectionRequested?.Invoke(topic.Destination);
        Close();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The order here sets the order of the list pages and of the position text. Steps are written
    /// in display order, and the TutorialTopic constructor numbers them.
    /// </summary>
    private static IReadOnlyList<TutorialTopic> CreateTopics()
    {
        return new[]
        {
            new TutorialTopic(
                title: "Getting Started",
                introduction: "RentaVo converts and uploads videos for Seldedex.",
                steps:
                [
                    new TutorialStep(
                        "Choose Convert or Upload",
                        "Use Convert for an SWF or video that needs to be prepared. Use Upload for a video that is ready to send to Seldedex."),
                    new TutorialStep(
                        "Choose the file size",
                        "Choose 100 MB, 350 MB, or 500 MB. RentaVo keeps the video below the size you choose."),
                    new TutorialStep(
                        "Keep the original picture",
                        "RentaVo keeps the full picture without adding bars, cropping, zooming, stretching, or enlarging it."),
                    new TutorialStep(
                        "Open Help",
                        "Press F1 at any time to open Help again.")
                ],
                noteHeading: "Seldedex account",
                noteBody: "A Seldedex account is only needed for Upload. Convert works without one.",
                destination: TutorialDestination.None,
                actionText: string.Empty),

            new TutorialTopic(
                title: "Convert Video",
                introduction: "Convert an SWF or regular video for Seldedex.",
                steps:
                [
                    new TutorialStep(
                        "Choose a video",
                        "Choose Browse and select an SWF or regular video file."),
                    new TutorialStep(
                        "Save a new copy",
                        "Choose Browse beside Save Video As. Pick a folder and a name for the new video."),
                    new TutorialStep(
                        "Choose the format and size",
                        "Choose the Seldedex video format and a file size limit of 100 MB, 350 MB, or 500 MB."),
                    new TutorialStep(
                        "Convert the video",
                        "Choose Convert Video. Convert Progress shows how much is finished. Choose Show Video when the new copy is ready."),
                    new TutorialStep(
                        "Preview the Video Stills",
                        "Choose Preview Video Stills to see the three frames Seldedex is expected to offer. The middle frame is usually selected first.")
                ],
                noteHeading: "Upload the new video",
                noteBody: "Open Upload when the new video is ready.",
                destination: TutorialDestination.Convert,
                actionText: "Open Convert"),

            new TutorialTopic(
                title: "Upload Video",
                introduction: "Choose a video and send it to Seldedex.",
                steps:
                [
                    new TutorialStep(
                        "Choose a video",
                        "Choose Browse and select the video file to upload."),
                    new TutorialStep(
                        "Log in to Seldedex",
                        "Choose Log In and enter your Seldedex username and password. RentaVo sends them only to seldedex.com and never saves the password. Log Out clears the saved Seldedex login."),
                    new TutorialStep(
                        "Add video information",
                        "Enter the title, description, tags, category, and privacy. Choose the file size limit."),
                    new TutorialStep(
                        "Preview the Video Stills",
                        "Choose Preview Video Stills to see the three frames Seldedex is expected to offer."),
                    new TutorialStep(
                        "Upload the video",
                        "Choose Upload Video. RentaVo converts the video first when needed. Keep it open while the upload is running."),
                    new TutorialStep(
                        "Wait for processing",
                        "The video appears in My Videos after Seldedex finishes processing it.")
                ],
                noteHeading: "Seldedex login",
                noteBody: "RentaVo keeps the login until Log Out is chosen. The password itself is never saved.",
                destination: TutorialDestination.Upload,
                actionText: "Open Upload"),

            new TutorialTopic(
                title: "My Videos",
                introduction: "Choose the final Video Still after Seldedex processes the upload.",
                steps:
                [
                    new TutorialStep(
                        "Open My Videos",
                        "Open My Videos on Seldedex after the video finishes processing."),
                    new TutorialStep(
                        "Edit the video information",
                        "Choose Edit Video Info beside the video."),
                    new TutorialStep(
                        "Choose a Video Still",
                        "The Video Still area shows three frames. Choose the frame to use for the video."),
                    new TutorialStep(
                        "Save the change",
                        "Save the video information on Seldedex.")
                ],
                noteHeading: "Video Still preview",
                noteBody: "Studio shows the three frames Seldedex is expected to offer. Seldedex creates the final Video Stills during processing.",
                destination: TutorialDestination.Upload,
                actionText: "Open Upload")
        };
    }

    /// <summary>
    /// Flattens the visible strings of every topic and throws on the first one holding any listed
    /// character. Null and empty strings, such as the first topic's action text, are skipped. Step
    /// numbers are not part of VisibleText and are not checked.
    /// </summary>
    private static void ValidateVisibleCopy(IEnumerable<TutorialTopic> topics)
    {
        // The dash glyphs are written as Unicode escapes so this file remains
        // ASCII-safe even if an editor opens or saves it with a different code
        // page.
        char[] unsupported =
        [
            '\u2014',
            '\u2013',
            '-',
            ':',
            ';'
        ];
        // Any stops at the first match, and VisibleText is produced lazily, so strings after the
        // failing one are never read.
        if (topics.SelectMany(topic => topic.VisibleText)
            .Any(value => !string.IsNullOrEmpty(value) && value.IndexOfAny(unsupported) >= 0))
        {
            throw new InvalidOperationException("Tutorial copy contains unsupported punctuation.");
        }
    }

    /// <summary>
    /// Holds one help page. Its values are fixed after construction, except the Number of each step
    /// it is given.
    /// </summary>
    private sealed class TutorialTopic
    {
        public TutorialTopic(
            string title,
            string introduction,
            IReadOnlyList<TutorialStep> steps,
            string noteHeading,
            string noteBody,
            TutorialDestination destination,
            string actionText)
        {
            Title = title;
            Introduction = introduction;
            Steps = steps;
            NoteHeading = noteHeading;
            NoteBody = noteBody;
            Destination = destination;
            ActionText = actionText;

            // Number the steps after the list is made. Keeping numbering out
            // of each item avoids updating many numbers when one step moves.
            for (var i = 0; i < steps.Count; i++)
            {
                // Numbers are one-based strings, so the five Convert Video steps get 1 to 5. Step
                // objects are changed in place, so a step list shared by two topics would keep the
                // numbers from the topic built last.
                steps[i].Number = (i + 1).ToString();
            }
        }

        public string Title { get; }

        public string Introduction { get; }

        public IReadOnlyList<TutorialStep> Steps { get; }

        public string NoteHeading { get; }

        public string NoteBody { get; }

        public TutorialDestination Destination { get; }

        public string ActionText { get; }

        /// <summary>
        /// Yields the topic's own strings first, then each step's heading and body in order. The
        /// sequence is rebuilt on every enumeration and is what ValidateVisibleCopy scans.
        /// </summary>
        public IEnumerable<string> VisibleText
        {
            get
            {
                yield return Title;
                yield return Introduction;
                yield return NoteHeading;
                yield return NoteBody;
                yield return ActionText;

                foreach (var step in Steps)
                {
                    yield return step.Heading;
                    yield return step.Body;
                }
            }
        }
    }
}
