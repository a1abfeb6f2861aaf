/*
 * Defines the two required command-line options and the help text the parser prints when parsing
 * fails.
 */
using CommandLine;
using CommandLine.Text;

class Options
{
    [Option('u', "username", Required = true,
      HelpText = "The local username to obtain an image from")]
    public string UserName { get; set; }

    [Option('o', "outputdir", Required = true,
      HelpText = "The directory the user's image files should be written to")]
    public string OutputDirectory { get; set; }

    /// <summary>
    /// Filled by the parser with parsing errors, which GetUsage reports.
    /// </summary>
    [ParserState]
    public IParserState LastParserState { get; set; }

    [HelpOption]
    public string GetUsage()
    {
        // Builds usage text from the option attributes and appends any parse errors.
        return HelpText.AutoBuild(this,
          (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current));
    }
}
