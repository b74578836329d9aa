/*
 * Holds a single TasksRoot in a public field named t.
 */
namespace Business.Entities
{  
    public class GoogleTasksIndex
    {
        public TasksRoot t;
    }
}
