namespace JQFramework
{
    /// <summary>
    /// JQMessageQueue implements a MessageQueue trigers ManualResetEvent when a job is queued. 
    /// </summary>
    public class JQMessageQueue : JQEventQueue<JQMessage>
    {

    }
}
