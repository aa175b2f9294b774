/*
 * A TextBlock that can show one clickable link inside its text. Setting HyperlinkedText runs the
 * bracket regex over the new value. When the value holds exactly two bracketed parts,
 * FormatTextBlock builds a Hyperlink: its visible text is the first part, and its command comes
 * from the shared factory, keyed by the second part. Any other value is shown as plain text.
 * HyperlinkForeground is copied onto each new Hyperlink, and a later change to it recolours the
 * existing one.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SolraBex.Configuration;
using SolraBex.Utility;

namespace SolraBex.Controls
{
   public class HyperlinkedTextBlock : TextBlock
   {
      public static readonly DependencyProperty HyperlinkedTextProperty =
        DependencyProperty.Register( "HyperlinkedText",
            typeof( string ),
            typeof( HyperlinkedTextBlock ),
            new PropertyMetadata( OnHyperlinkTextPropertyChanged ) );

      public static readonly DependencyProperty HyperlinkForegroundProperty =
         DependencyProperty.Register( "HyperlinkForeground",
            typeof( Brush ),
            typeof( HyperlinkedTextBlock ),
            new PropertyMetadata( Brushes.Blue,
               OnHyperlinkForegroundPropertyChanged ) );

      /// <summary>
      /// One factory, built from UserLinks.LinkFormats, is shared by every instance. It gets two
      /// open actions: one starts the link through the shell, and the other hands it to
      /// IExplore.exe. The factory decides which of the two a command uses.
      /// </summary>
      private static readonly LinkCommandFactory _linkCommandFactory = new LinkCommandFactory( UserLinks.LinkFormats,
         link =>
         {
            Process.Start( link );
         },
         link =>
         {
            Process.Start( "IExplore.exe", link );
         } );

      // Markdown reference format: tags - [trigger]:[target], see: Configuration/en-us.json

      private static readonly Regex _markdownReferenceSubsetRegex = new Regex( @"\[([^\]]+)\]", RegexOptions.IgnoreCase );

      // needs to contain two substrings:
      // - first substring is used to build the hyperlink text
      // - second substring is used to lookup the correct link to open when clicked
      private const int _requiredHyperlinkMarkdownElements = 2;

      public Hyperlink Hyperlink { get; private set; }

      public string HyperlinkedText
      {
         get
         {
            return ( string )GetValue( HyperlinkedTextProperty );
         }
         set
         {
            SetValue( HyperlinkedTextProperty, value );
         }
      }

      public Brush HyperlinkForeground
      {
         get
         {
            return ( Brush )GetValue( HyperlinkForegroundProperty );
         }
         set
         {
            SetValue( HyperlinkForegroundProperty, value );
         }
      }

      /// <summary>
      /// Callers pass no matches for plain text. With matches, the two bracketed parts are turned
      /// into a link.
      /// </summary>
      private static void FormatTextBlock( HyperlinkedTextBlock textBlock, string text, MatchCollection hyperlinkMatches = null )
      {
         // no hyperlink in this block, show the whole text as is
         if ( hyperlinkMatches == null )
         {
            textBlock.Text = text;
            return;
         }

         // The property-change handler only passes a collection that has exactly two matches, so
         // this check only catches other callers.
         if ( hyperlinkMatches.Count != _requiredHyperlinkMarkdownElements )
         {
            throw new ArgumentException( string.Format( "hyperlinkMatches.Count must be {0}.", _requiredHyperlinkMarkdownElements ) );
         }

         // Trimming strips the brackets, so the match "[Learn more]" becomes the link text "Learn
         // more".
         string trigger = hyperlinkMatches [0].Value.Trim( '[', ']' );
         string target = hyperlinkMatches [1].Value.Trim( '[', ']' );

         // Create the new run of formatted text, with the hyperlink text
         textBlock.Hyperlink = new Hyperlink( new Run( trigger ) )
         {
            Command = _linkCommandFactory.GetCommand( target ),
            Foreground = textBlock.HyperlinkForeground
         };

         // Inlines left from an earlier value are removed first, so setting the text again does
         // not add a second copy.
         textBlock.Inlines.Clear();
         // For "[Learn more]:[learnMore] about X", the first match is at index 0. This gives the
         // link "Learn more" followed by the run " about X". The ":" is dropped because the
         // substring starts after the end of the second match.
         if ( hyperlinkMatches [0].Index == 0 ) // the hyperlink is at the beginning of the string
         {
            textBlock.Inlines.Add( textBlock.Hyperlink );
            textBlock.Inlines.Add( new Run( text.Substring( hyperlinkMatches [1].Index + hyperlinkMatches [1].Length ) ) );
         }
         else // the hyperlink is at the end of the string
         {
            textBlock.Inlines.Add( new Run( text.Substring( 0,
               hyperlinkMatches [0].Index ) ) );

            textBlock.Inlines.Add( textBlock.Hyperlink );
         }
      }

      /// <summary>
      /// A brush is only applied when a Hyperlink already exists. Until then, the brush waits in
      /// the property and FormatTextBlock copies it onto the next Hyperlink it builds.
      /// </summary>
      private static void OnHyperlinkForegroundPropertyChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
      {
         HyperlinkedTextBlock textBlock = d as HyperlinkedTextBlock;

         if ( textBlock == null )
         {
            throw new ArgumentNullException( "textBlock cannot be null." );
         }

         Brush brush = e.NewValue as Brush;

         // A null or non-Brush value throws rather than clearing the link colour.
         if ( brush == null )
         {
            throw new ArgumentNullException( "brush cannot be null." );
         }

         if ( textBlock.Hyperlink != null )
         {
            textBlock.Hyperlink.Foreground = brush;
         }
      }

      private static void OnHyperlinkTextPropertyChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
      {
         HyperlinkedTextBlock textBlock = d as HyperlinkedTextBlock;

         if ( textBlock == null )
         {
            throw new ArgumentNullException( "textBlock cannot be null." );
         }

         string text = e.NewValue as string;

         // A null value, such as an unset binding, throws instead of clearing the text.
         if ( text == null )
         {
            throw new ArgumentNullException( "text cannot be null." );
         }

         MatchCollection hyperlinkMatches = _markdownReferenceSubsetRegex.Matches( text );

         // A value like "[a] and [b] and [c]" gives three matches, so it is shown plain, with its
         // brackets left in.
         if ( hyperlinkMatches.Count == _requiredHyperlinkMarkdownElements )
         {
            FormatTextBlock( textBlock,
                text,
                hyperlinkMatches );
         }
         else
         {
            FormatTextBlock( textBlock,
                text );
         }
      }

      public HyperlinkedTextBlock()
      {
      }
   }
}
