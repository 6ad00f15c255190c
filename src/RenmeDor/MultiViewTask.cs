using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using RenmeDor.Dashboard.StdInterface;


namespace RenmeDor
{
        /// <summary>
        /// MultiView component define a multiview task.
        /// </summary>
        public class MultiViewTask
        {
            private DashboardContainer container;

            // a multiview status list.
            private ArrayList list = new ArrayList();
            public MultiViewTask( DashboardContainer container )
            {
                this.container = container;
            }

            /// <summary>
            /// add a multiview status to the task.
            /// </summary>
            public void Add( MultiViewStatus status )
            {
                list.Add( status );      
            }
            
            /// <summary>
            /// check if the task is empty. if task is empty. that means 
            /// there are not any nested multiview in dashboard
            /// </summary>
            public bool IsEmpty()
            {
                return list.Count == 0;
            }
            
            /// <summary>
            /// define how to iterate all multiview and dashboard.
            /// by use an inner next action.
            /// each next() call will adjust top level multiview and child
            /// and reset all deeper layer multiview.
            /// </summary>
            public bool Next()
            {   
                // return false if there are no multiviews in the dashboard.
                if( list.Count == 0 )
                    return false;

                // Only the last status added is stepped, and it carries into its parent chain like
                // an odometer. Statuses must be added parent before child. Example: parent of 2
                // sheets and child of 3 give (0,0),(0,1),(0,2),(1,0),(1,1),(1,2), then false.
                int index = list.Count-1;
                return ( ( MultiViewStatus )list[index] ).Next();  
            }

            /// <summary>
            /// find sheetIndex with the multiview id.
            /// </summary>
            public int FindSheetIndexById( Guid id )
            {
                foreach( MultiViewStatus status in list )
                {
                    if( status.Id.Equals( id ) )
                    {
                        // This is a position in the multiview's visible-sheet list, not a sheet
                        // number. Returns -1 when the id has no status.
                        return status.sheetIndex;
                    }
                }
                // no multiviews in the page. 
                return -1;
            }

            /// <summary>
            /// find CurrentSheet with the multiview id.
            /// </summary>
            public int FindCurrentSheetById( Guid id )
            {
                foreach( MultiViewStatus status in list )
                {
                    if( status.Id.Equals( id ) )
                    {
                        return status.backupCurrentSheet;
                    }
                }
                // no multiviews in the page. 
                return -1;
            }

            /// <summary>
            /// Puts each multiview back on the sheet it showed before stepping. A MultiView with no
            /// status gets CurrentSheet -1.
            /// </summary>
            public void RestoreMultiViewInContainer()
            {
                foreach( DashboardComponent component in container.ComponentsInCurrentSheet )
                {
                    // Matched by simple type name only, so a class named MultiView in any
                    // namespace qualifies.
                    if( component.GetType().Name.Equals( "MultiView" ) )
                    {
                        ObjectProxy proxy = new ObjectProxy( component );
                        proxy[ "CurrentSheet" ] = FindCurrentSheetById( component.Id );
                    }
                }
            }

            /// <summary>
            /// Adjust every multiviews in containers of the dasboard. 
            /// </summary>
            public void AdjustMultiViewInContainer( ExportAgent.Type type, ExportOptions currentOption )
            {
                foreach( DashboardComponent component in container.ComponentsInCurrentSheet )
                {
                    if( component.GetType().Name.Equals( "MultiView" ) )
                    {
                        ObjectProxy proxy = new ObjectProxy( component );
                        // Every MultiView in the current sheet needs a status here, because -1 as
                        // an index into VisibleSheets throws.
                        int sheetIndex = FindSheetIndexById( component.Id );

                        List<int> visibleSheets = (List<int>)proxy["VisibleSheets"];
                        // Maps the position to a real sheet. Example: VisibleSheets {0,2,5} with
                        // sheetIndex 1 gives CurrentSheet 2.
                        proxy[ "CurrentSheet" ] = visibleSheets[sheetIndex];
                        RewriteParam( proxy,type,currentOption );
                    }
                }
            }
            /// <summary>
            /// Adjust a multiview object.
            /// </summary>
            public static void RewriteParam(ObjectProxy proxy,ExportAgent.Type type, ExportOptions currentOption)
            {
                // A PDF export of a dashboard always gets ShowAllPage false. Otherwise all pages
                // are shown exactly when only the current page is not requested.
                bool isAllpage = !currentOption.IsCurrentPage;
                if (type == ExportAgent.Type.PDF && currentOption.IsDashboard)
                {
                    isAllpage = false;
                }
                proxy["ShowAllPage"] = isAllpage;
                proxy["LeadingSpace"] = currentOption.LeadingSpace;
                proxy["BreakHierarchy"] = !currentOption.IsHierarchical;
                proxy["IsCurrentPage"] = currentOption.IsCurrentPage;
            }
        }
        

        /// <summary>
        /// multiview status define a status for each MultiView.
        /// status keeps information such as sheetIndex which
        /// use to define the CurrentSheet in dashboard container.
        /// Every status instance keeps a father reference to its parent
        /// multiview.
        /// </summary>
        public class MultiViewStatus
        {
            public int sheetIndex;
            public int sheetTotal;
            public Guid Id;
            public MultiViewStatus parent;
            public int backupCurrentSheet;
            public MultiViewStatus( Guid id, MultiViewStatus parent, int total, int backupCurrentSheet )
            {
                this.Id = id;
                this.sheetIndex = 0;
                this.sheetTotal = total;
                this.parent = parent;
                this.backupCurrentSheet = backupCurrentSheet;
            }
            
            /// <summary>
            /// status maintain an inner Next().
            /// each call will adjust top of multiviews like deep-firstsearch
            /// from the leaves to the root. Befor modify a higherlevel multiview
            /// , it also reset all its child multiview.
            /// </summary>
            public bool Next()
            {
                // Advances within this multiview until its last sheet. A root already on its last
                // sheet returns false and keeps that index.
                if( sheetIndex < sheetTotal-1 )
                {
                    sheetIndex++;
                    return true;
                }
                else if( parent != null )
                {
                    // The child is reset before the parent moves, so the parent's next sheet
                    // starts from the child's first sheet. Once the root reports false, every
                    // descendant has already been reset to 0.
                    this.Reset();
                    return parent.Next();
                }
                return false;
            }
            
            public void Reset()
            {
                sheetIndex = 0;
            }

        }
}
