/*
 * Maps an input file's extension to the conversion modes offered for it and suggests a PDF path
 * beside the input. A .docx file gets the single Word mode, a .pptx file gets the three slide
 * layouts, and any other file gets none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OfficePdfTool.Core;

namespace OfficePdfTool.Gui;
public sealed record ConversionMode(string Label, PowerPointLayout? Layout)
{
 public static IReadOnlyList<ConversionMode> PowerPoint{get;}=new[]{new ConversionMode("PowerPoint → Slides PDF",PowerPointLayout.Slides),new ConversionMode("PowerPoint → A4 2-up Portrait",PowerPointLayout.A4TwoUp),new ConversionMode("PowerPoint → A4 4-up Landscape",PowerPointLayout.A4FourUp)};
 public static ConversionMode Word{get;}=new("Word → PDF",null);
 public static IReadOnlyList<ConversionMode> ForInput(string input)=>Path.GetExtension(input).ToLowerInvariant() switch{".docx"=>new[]{Word},".pptx"=>PowerPoint,_=>Array.Empty<ConversionMode>()};
 /// <summary>
 /// Empty input or a null mode gives an empty path; deck.pptx in the 4-up mode becomes deck-4up.pdf
 /// in the same folder, and the slides and Word modes add no suffix.
 /// </summary>
 public static string SuggestOutput(string input,ConversionMode mode)=>string.IsNullOrWhiteSpace(input)||mode is null?"":Path.Combine(Path.GetDirectoryName(input)??"",Path.GetFileNameWithoutExtension(input)+(mode.Layout==PowerPointLayout.A4TwoUp?"-2up":mode.Layout==PowerPointLayout.A4FourUp?"-4up":"")+".pdf");
}
