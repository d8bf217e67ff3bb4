/*
 * Contract for running a given action as a background task.
 */
using System;

namespace IxveTix.Services
{
    public interface IBgTask
    {
        void Start(Action action);
    }
}
