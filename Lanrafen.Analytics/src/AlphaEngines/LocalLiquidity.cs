using System;
using MathNet.Numerics.Distributions;

namespace Lanrafen.Analytics.AlphaEngines;

/// <summary>
/// Local liquidity from the surprise of directional-change events on the mid price. A change of
/// direction by delta is the expected event; a further move of dStar past it is the surprising
/// one. Liq near 1 means the recent events are as expected (liquid), near 0 that they surprise.
/// </summary>
public class LocalLiquidity
{
    private readonly double _delta;
    private readonly double _dStar;
    private readonly double _alpha;
    private readonly double _window;
    private readonly double _expected;
    private readonly double _deviation;
    private readonly double _overshootSurprise;
    private readonly double _changeSurprise;
    private bool _initialized;
    private int _mode = 1;
    private double _extreme;
    private double _reference;
    private double _surprise;

    public double Liq { get; private set; } = 0.5;

    public LocalLiquidity(double delta, double dStar, int window)
    {
        _delta = delta;
        _dStar = dStar;
        _window = window;
        _alpha = 2.0 / (window + 1);

        // p is the chance that a move goes on by dStar before it turns by delta.
        var p = Math.Exp(-dStar / delta);
        _overshootSurprise = -Math.Log(p);
        _changeSurprise = -Math.Log(1 - p);
        _expected = p * _overshootSurprise + (1 - p) * _changeSurprise;
        _deviation = Math.Sqrt(p * _overshootSurprise * _overshootSurprise + (1 - p) * _changeSurprise * _changeSurprise - _expected * _expected);
        _surprise = _expected;
    }

    public void Computation(double bid, double ask)
    {
        var mid = Math.Log((bid + ask) / 2);
        if (!_initialized)
        {
            _initialized = true;
            _extreme = _reference = mid;
            return;
        }

        if (_mode * (mid - _extreme) > 0)
        {
            _extreme = mid;
            if (_mode * (mid - _reference) >= _dStar)
            {
                _reference = mid;
                Update(_overshootSurprise);
            }
        }
        else if (_mode * (_extreme - mid) >= _delta)
        {
            _mode = -_mode;
            _extreme = _reference = mid;
            Update(_changeSurprise);
        }
    }

    private void Update(double surprise)
    {
        _surprise = _alpha * surprise + (1 - _alpha) * _surprise;
        Liq = 1 - Normal.CDF(0, 1, Math.Sqrt(_window) * (_surprise - _expected) / _deviation);
    }
}
