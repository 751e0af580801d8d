/*
 * Backs the main window: it holds the input path, mode, output path and options, runs one
 * conversion at a time through the injected runner, and exposes stage, result and notices for
 * binding. While the busy flag is set, every setter and command is refused. CreateAsync sets that
 * flag, and Refresh then re-raises every derived property and command state together. File dialogs
 * and opening files go through the injected file actions, and their failures become a notice
 * instead of an exception.
 */
using OfficePdfTool.Core;
using System;using System.Collections.Generic;using System.ComponentModel;using System.IO;using System.Linq;using System.Runtime.CompilerServices;using System.Threading.Tasks;
namespace OfficePdfTool.Gui;
public sealed class MainViewModel:INotifyPropertyChanged
{
 /// <summary>
 /// customOutput marks an output path the user chose, so mode changes stop replacing it. runId
 /// grows by one per run and tags that run's progress reports.
 /// </summary>
 private readonly IConversionRunner runner;private readonly IFileActions files;private string inputPath="",outputPath="",stage="Ready",notice="",exceptionDetails=""; private bool busy,customOutput,overwrite,keepTemp,replaceUnresolvedFonts=true;private long runId; private ConversionMode mode; private ConversionDisplay result;public IReadOnlyList<ConversionMode> Modes{get;private set;}=Array.Empty<ConversionMode>();
 public MainViewModel(IConversionRunner runner,IFileActions files){this.runner=runner;this.files=files;CreateCommand=new AsyncCommand(CreateAsync,()=>!IsBusy);BrowseInputCommand=new RelayCommand(()=>TryFileAction(()=>{var x=files.BrowseInput();if(x!=null)InputPath=x;}),()=>!IsBusy);BrowseOutputCommand=new RelayCommand(()=>TryFileAction(()=>{var x=files.BrowseOutput(OutputPath);if(x!=null)OutputPath=x;}),()=>!IsBusy);OpenPdfCommand=new RelayCommand(()=>OpenOutput(false),()=>CanOpenOutput);OpenFolderCommand=new RelayCommand(()=>OpenOutput(true),()=>CanOpenOutput);}
 /// <summary>
 /// The mode is cleared and announced before Modes is swapped, so a bound selector never holds a
 /// mode missing from the new list. The old mode is kept when it equals one of the new modes by
 /// record value; otherwise the first mode is taken, or null for an unsupported extension. The
 /// output path is re-suggested here even if it was custom.
 /// </summary>
 public string InputPath{get=>inputPath;set{if(IsBusy||inputPath==value)return;inputPath=value;customOutput=false;var modes=ConversionMode.ForInput(value);var selected=modes.FirstOrDefault(x=>x==mode)??modes.FirstOrDefault();mode=null;Changed(nameof(Mode));Modes=modes;Changed(nameof(Modes));mode=selected;Changed(nameof(Mode));outputPath=ConversionMode.SuggestOutput(inputPath,mode);Changed(nameof(InputPath));Changed(nameof(OutputPath));}}
 public string OutputPath{get=>outputPath;set{if(!IsBusy&&outputPath!=value){outputPath=value;customOutput=true;Changed();}}}
 /// <summary>
 /// Null and modes outside Modes are ignored; the output suffix follows the new mode unless the
 /// user chose the path.
 /// </summary>
 public ConversionMode Mode{get=>mode;set{if(IsBusy||value==null||!Modes.Contains(value)||mode==value)return;mode=value;Changed();if(!customOutput){outputPath=ConversionMode.SuggestOutput(inputPath,mode);Changed(nameof(OutputPath));}}}
 public bool Overwrite{get=>overwrite;set{if(!IsBusy){overwrite=value;Changed();}}} public bool KeepTemp{get=>keepTemp;set{if(!IsBusy){keepTemp=value;Changed();}}}
 public bool ReplaceUnresolvedFonts{get=>replaceUnresolvedFonts;set{if(!IsBusy){replaceUnresolvedFonts=value;Changed();}}}
 /// <summary>
 /// Exception text takes precedence in Details. Overall shows FAIL when no result exists but a
 /// notice is set, so a validation message alone reads as FAIL.
 /// </summary>
 public bool IsBusy=>busy;public bool CanEdit=>!busy;public string Stage=>stage;public string Notice=>notice;public string Details=>string.IsNullOrEmpty(exceptionDetails)?result?.Details??"No conversion details yet.":exceptionDetails;public ConversionDisplay Result=>result;public string Overall=>result?.Overall??(IsBusy?"WORKING":(string.IsNullOrEmpty(exceptionDetails)&&string.IsNullOrEmpty(notice)?"READY":"FAIL"));
 public bool CanOpenOutput=>!IsBusy&&result is {Passed:true,PdfCreated:true}&&files.Exists(result.OutputPath);public AsyncCommand CreateCommand{get;}public RelayCommand BrowseInputCommand{get;}public RelayCommand BrowseOutputCommand{get;}public RelayCommand OpenPdfCommand{get;}public RelayCommand OpenFolderCommand{get;}
 /// <summary>
 /// The mode is checked again against the input's extension because either may be stale. Progress
 /// reports are dropped once busy clears or a newer run has started. Argument errors become the
 /// notice word for word; other errors get a generic notice with the full text in Details. The
 /// finally block re-enables the commands even after a failure.
 /// </summary>
 public async Task CreateAsync(){if(IsBusy)return;busy=true;result=null;notice="";exceptionDetails="";stage="Validating input…";var thisRun=++runId;Refresh();try{if(Mode==null||!ConversionMode.ForInput(InputPath).Contains(Mode))throw new ArgumentException("Choose a .docx or .pptx input file and its matching conversion mode.");if(!Path.GetExtension(OutputPath).Equals(".pdf",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("The output filename must end in .pdf.");var progress=new Progress<ConversionStage>(value=>{if(IsBusy&&runId==thisRun){stage=StageText(value);Changed(nameof(Stage));}});result=Mode.Layout is PowerPointLayout layout?await runner.RunAsync(new PowerPointConversionRequest(InputPath,OutputPath,Overwrite,false,layout,KeepTemp){ReplaceUnresolvedFonts=ReplaceUnresolvedFonts},progress):await runner.RunAsync(new WordConversionRequest(InputPath,OutputPath,Overwrite,false,KeepTemp){ReplaceUnresolvedFonts=ReplaceUnresolvedFonts},progress);notice="";stage=result.Passed?"Completed":"Conversion failed";}catch(Exception ex){stage="Conversion failed";notice=ex is ArgumentException?ex.Message:"Conversion could not finish. See Details for the error.";exceptionDetails=ex.ToString();}finally{busy=false;Refresh();}}
 /// <summary>
 /// Closing is refused only while a run is active, with the reason put in the notice.
 /// </summary>
 public bool CanClose(){if(!IsBusy)return true;notice="A conversion is running. Wait for it to finish before closing so Office can clean up safely.";Changed(nameof(Notice));return false;}public void RefreshOpenCommands(){OpenPdfCommand.Refresh();OpenFolderCommand.Refresh();}
 /// <summary>
 /// The PDF may have moved since the run, so this is checked again, and the open commands are
 /// refreshed so they disable.
 /// </summary>
 private void OpenOutput(bool folder){if(!CanOpenOutput){notice="The completed PDF is no longer available.";Changed(nameof(Notice));RefreshOpenCommands();return;}TryFileAction(()=>files.Open(folder?Path.GetDirectoryName(result.OutputPath)!:result.OutputPath));}
 /// <summary>
 /// A failed file action appends its exception to the result's details, which then take precedence
 /// in Details.
 /// </summary>
 private void TryFileAction(System.Action action){try{action();}catch(Exception ex){notice="The file action could not complete. Check the path or default PDF viewer. See Details.";exceptionDetails=result?.Details+Environment.NewLine+ex;Changed(nameof(Notice));Changed(nameof(Details));Changed(nameof(Overall));}}private void Refresh(){foreach(var p in new[]{nameof(IsBusy),nameof(CanEdit),nameof(Stage),nameof(Notice),nameof(Details),nameof(Result),nameof(Overall),nameof(CanOpenOutput)})Changed(p);CreateCommand.Refresh();BrowseInputCommand.Refresh();BrowseOutputCommand.Refresh();RefreshOpenCommands();}private void Changed([CallerMemberName]string property=null){PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(property));}public event PropertyChangedEventHandler PropertyChanged;
 public static string StageText(ConversionStage value)=>value switch{ConversionStage.ValidatingInput=>"Validating input…",ConversionStage.ApplicationStarting=>"Starting Microsoft Word…",ConversionStage.StartingOffice=>"Starting Microsoft PowerPoint…",ConversionStage.Opening=>"Opening source read-only…",ConversionStage.Exporting=>"Exporting PDF…",ConversionStage.InspectingNativePdf=>"Inspecting exported PDF…",ConversionStage.ComposingTwoUp=>"Creating A4 2-up layout…",ConversionStage.ComposingFourUp=>"Creating A4 4-up layout…",ConversionStage.RepairingFonts=>"Repairing fonts…",ConversionStage.SubstitutingFonts=>"Replacing unresolved fonts in a temporary Office copy…",ConversionStage.FinalPreflight=>"Running final strict preflight…",ConversionStage.PublishingPdf=>"Publishing final PDF…",_=>"Processing…"};
}
