/*
 * Collects health issues into a report whose Ok, BlocksPlay, headline and bulleted body are all
 * computed live from the current Issues list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace SelveRo.Services;
public sealed class HealthIssue
{
 public bool BlocksPlay{get;init;}
 public string Title{get;init;}="";
 public string Detail{get;init;}="";
}
public sealed class HealthReport
{
 public List<HealthIssue> Issues{get;}=new();
 public bool Ok=>Issues.Count==0;
 public bool CanRepair{get;set;}
 public bool BlocksPlay=>Issues.Any(i=>i.BlocksPlay);
 /// <summary>
 /// No issues gives a fixed message and one issue gives its title; otherwise a count is shown, so
 /// three issues read "3 Legendary file problems."
 /// </summary>
 public string Headline=>Issues.Count==0?"Legendary files look right.":Issues.Count==1?Issues[0].Title:$"{Issues.Count} Legendary file problems.";
 public string Body=>string.Join(Environment.NewLine+Environment.NewLine,Issues.Select(i=>"• "+i.Detail));
}
