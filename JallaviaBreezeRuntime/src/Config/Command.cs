/*
 * Three numbered commands, 0 to 2: take a dark reference, take a white reference, or start
 * prediction.
 */
using MathNet.Numerics.LinearAlgebra.Single.Factorization;
using MathNet.Numerics.RootFinding;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Jallavia.Breeze.Runtime.Config;

public enum Command
{
    TakeDarkReference = 0,
    TakeWhiteReference = 1,
    StartPredict = 2
}
