import json

import numpy as np


def execute(options, parameters):
    """Simple statistics of the engine's parameters, as a flat JSON object of numbers."""
    values = np.array([float(parameters[key]) for key in list(parameters.Keys)])
    return json.dumps({
        "count": float(values.size),
        "sum": float(values.sum()),
        "product": float(values.prod()),
        "mean": float(values.mean()),
        "min": float(values.min()),
        "max": float(values.max()),
    })
