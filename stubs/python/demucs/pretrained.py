# Stand-in for demucs.pretrained (see demucs/__init__.py): get_model without weights.
import torch

SIX_SOURCES = ['drums', 'bass', 'other', 'vocals', 'guitar', 'piano']
FOUR_SOURCES = ['drums', 'bass', 'other', 'vocals']


class FilterModel(torch.nn.Module):
    """Carries what apply_model and the runner read: sources, samplerate, audio_channels, segment."""

    def __init__(self, name):
        super().__init__()
        self.name = name
        self.sources = SIX_SOURCES if name.endswith('_6s') else FOUR_SOURCES
        self.samplerate = 44100
        self.audio_channels = 2
        self.segment = 7.8


def get_model(name):
    if not name.startswith('htdemucs'):
        raise ValueError('Unbekanntes Modell: ' + name)
    return FilterModel(name)
