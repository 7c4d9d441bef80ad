/*
 * Walks the tree under Item breadth-first, raising OnChangeNotification with an attribute-change
 * reason for each file it meets. The public Process drains a queue that the private Process fills
 * with subfolders that the rules don't already handle and that MatchBackup calls implicitly or
 * explicitly included. It returns true when a rule answers Disabled or cancellation is seen while
 * listing a folder, and false once the queue empties.
 */
using System;
using System.Threading;
using ValteFen;
using ValteFen.Functions;
using System.Collections.Generic;

namespace WDBackupLibrary
{
	internal class WorkItem : IEquatable<WorkItem>
	{
		public Boolean SaveJournalData {get; private set;}
		public IItem Item { get; private set; }
		public Categories Flags { get; private set; }
		public String Destination { get; private set; }
		public String Source { get; private set;}
		public CancellationToken Token {get; private set;}
		
		public WorkItem(IItem item, String source, String destination, Categories flags, Boolean saveJournalData, CancellationToken token)
		{
			Source = source;
			Destination = destination;
			Item = item;
			Flags = flags;
			SaveJournalData = saveJournalData;
			Token = token;
		}
		
		public event ChangeNotificationHandler OnChangeNotification;

		public Boolean Equals(WorkItem other)
		{
			// Source, Destination, the journal setting and the token are ignored; equal flags and
			// equal items make two work items equal.
			return Flags.Equals(other.Flags) && Item.Equals(other.Item);
		}
		
		/// <summary>
		/// Returns true once Disabled or cancellation is seen, after which the remaining children
		/// of this folder are skipped.
		/// </summary>
		private Boolean Process(IRules rules, IItem info, ref Queue<IItem> q)
		{
			Boolean isDisabled = false;
			IFolder folder = info as IFolder;
			IFile file = info as IFile;
			
			if(folder != null)
			{
				IItems<IItem> itemList = folder.Items(FilterBy.All, "*");
				
				foreach(IItem thisItem in itemList)
				{
					if(isDisabled)
					{
						break;
					}
						
					IFolder subfolder = thisItem as IFolder;
								
					if(subfolder != null)
					{
						Boolean IsHandledResult = rules.IsHandled(subfolder.TransportPath);
						String path = subfolder.TransportPath;
						
						// go no deeper into the tree
						if(IsHandledResult == false)
						{
							// Folders are matched with an empty file name.
							Result matchResult = rules.MatchBackup(path, String.Empty, subfolder.Attributes, Destination);
							
							switch(matchResult)
							{
							// Shadow-copy, partly excluded and excluded folders, and any unlisted
							// result such as Failed, are not descended into.
							case Result.IncludedShadowCopy:		
								break;
							case Result.IncludedWithChildrenExcluded:	
								break;
							case Result.ExcludedImplicit:
								break;
							case Result.ExcludedExplicit:
								break;
							case Result.IncludedExplicit:
							case Result.IncludedImplicit:
								q.Enqueue(subfolder);
								break;
							case Result.Disabled:
								isDisabled = true;
								break;
							}
						}
					}
					else
					{
						file = thisItem as IFile;
							
						if(file != null)
						{
							if(OnChangeNotification != null)
							{
								OnChangeNotification(thisItem, ChangeReasons.AttributeChange);
							}
						}
					}
						
					// Checked after each child, so the current child finishes before the loop
					// breaks.
					if(Token.IsCancellationRequested == true)
					{
						isDisabled = true;
					}
				}
			}
			else if(file != null)
			{
				if(OnChangeNotification != null)
				{
					OnChangeNotification(file, ChangeReasons.AttributeChange);
				}
			}
			
			return isDisabled;
		}

		public Boolean Process(IRules rules)
		{
			Boolean isDisabled = false;
			Queue<IItem> q = new Queue<IItem>();
			IItem info = Item;
			
			// Example: root A with included subfolders B and C runs A, then B, then C; a Disabled
			// answer inside B leaves C unvisited.
			while(info != null && isDisabled == false)
			{
				isDisabled = Process(rules, info, ref q);
				
				info = null;
				
				if(q.Count > 0)
				{
					info = q.Dequeue();
				}
			}
			
			return isDisabled;
		}
	}
}
