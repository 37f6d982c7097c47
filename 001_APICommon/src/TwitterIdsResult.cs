/*
 * Plain holder for one page of numeric IDs with its paging cursors.
 */
using System;

namespace APICommon
{
    public class TwitterIdsResult
    {
        public Int64[] ids;
        public int next_cursor;
        public int previous_cursor;
    }
}
