# Stand-in for demucs.apply (see demucs/__init__.py): apply_model with fixed filters.
import torch

# Hz bands per source; 'mid'/'side' take only the centre or the stereo difference of the band.
BANDS = {
    'bass': (0.0, 250.0, None),
    'vocals': (250.0, 3500.0, 'mid'),
    'guitar': (250.0, 3500.0, 'side'),
    'piano': (3500.0, 6000.0, None),
    'drums': (6000.0, None, None),
}


def apply_model(model, mix, shifts=1, split=True, overlap=0.25, transition_power=1.0,
                progress=False, device=None, num_workers=0, segment=None, pool=None):
    """mix (batch, channels, length) -> (batch, sources, channels, length); 'other' is the rest,
    so the sources add up to the mix. Four-source models fold guitar and piano into 'other'."""
    mix = mix.to(device or 'cpu')
    length = mix.shape[-1]
    spectrum = torch.fft.rfft(mix, dim=-1)
    freqs = torch.fft.rfftfreq(length, d=1.0 / model.samplerate).to(spectrum.device)
    mid = spectrum.mean(dim=1, keepdim=True).expand_as(spectrum)
    side = spectrum - mid
    parts = {}
    for name, (low, high, part) in BANDS.items():
        if name not in model.sources:
            continue
        mask = (freqs >= low) & ((freqs < high) if high is not None else True)
        band = {'mid': mid, 'side': side}.get(part, spectrum) * mask
        parts[name] = torch.fft.irfft(band, n=length, dim=-1)
    parts['other'] = mix - sum(parts.values())
    return torch.stack([parts[name] for name in model.sources], dim=1)
