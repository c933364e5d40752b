// Several tests measure device timing (moves, frame rates); run them one at a time so they don't
// compete for the processor.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
